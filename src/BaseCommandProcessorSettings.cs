/*
 * Reads the listener URLs of a command processor from mapping elements in its settings XML and
 * hands them out as a list of strings. Each mapping becomes one element holding its url attribute.
 * Backslashes are turned into forward slashes when the URL is produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using Brarovo.Framework.Xml;

namespace Brarovo.Integration
{
  [Serializable]
  internal class BaseCommandProcessorSettingsElem
  {
    public string Url { get; private set; }
    /// <summary>
    /// Marked obsolete as an error, so any code that reads Port fails to compile.
    /// </summary>
    [System.Obsolete("Необходимость данного элемента под вопросом. Скорей всего, он будет удален. Порт нужно включать в URL", true)]
    public int? Port { get; private set; }

    internal BaseCommandProcessorSettingsElem(XmlNode settingsNode)
    {
      Url = XmlHelper.GetAttrValue(settingsNode, "url", string.Empty);
    }

    internal string ToUrl()
    {
      return Url.Replace("\\", "/");
    }
  }

  [Serializable]
  public class BaseCommandProcessorSettings : BasePluginSettings, IEnumerable<BaseCommandProcessorSettingsElem>, IEnumerable
  {
    private readonly List<BaseCommandProcessorSettingsElem> items = new List<BaseCommandProcessorSettingsElem>();

    internal List<BaseCommandProcessorSettingsElem> Items
    {
      get { return items; }
    }

    public override void Load(XmlNode settingsNode)
    {
      items.Clear();
      // The //mapping path searches the whole document, not only the children of settingsNode, so
      // mapping elements anywhere in the XML are picked up.
      XmlNodeList mappingsNode = settingsNode.SelectNodes("//mapping");
      if (mappingsNode == null)
        return;
      foreach (XmlNode mappingNode in mappingsNode)
        items.Add(new BaseCommandProcessorSettingsElem(mappingNode));
    }

    IEnumerator<BaseCommandProcessorSettingsElem> IEnumerable<BaseCommandProcessorSettingsElem>.GetEnumerator()
    {
      return items.GetEnumerator();
    }

    public IEnumerator GetEnumerator()
    {
      return items.GetEnumerator();
    }

    public List<string> GetListenerUrls()
    {
      var urls = new List<string>(items.Count);
      foreach (BaseCommandProcessorSettingsElem item in this)
        urls.Add(item.ToUrl());
      return urls;
    }
  }   
}
