/*
 * Base for plugin settings kept as XML. Load(string) parses the text, lets the subclass read the
 * root element and keeps the original string. GetSettingsAsString reparses that stored string,
 * lets the subclass write its values over it and returns the result, so Load must run first.
 */
using System;
using System.Xml;

using Brarovo.Framework.Common;

namespace Brarovo.Integration
{
  /// <summary>
  /// Note: Implementation must be support serialization
  /// </summary>
  [Serializable]
  public abstract class BasePluginSettings : IXmlStored
  {
    private string storedXmlString;

    public abstract void Load(XmlNode settingsNode);

    public void Load(string xmlStr)
    {
      var doc = new XmlDocument();
      doc.LoadXml(xmlStr);
      Load(doc.DocumentElement);
      storedXmlString = xmlStr;
    }

    public virtual void Save(XmlNode settingsNode)
    {
    }

    public string GetSettingsAsString()
    {
      var doc = new XmlDocument();
      doc.LoadXml(storedXmlString);
      XmlNode settingsNode = doc.DocumentElement;
      Save(settingsNode);
      return settingsNode.OuterXml;
    }

    public virtual String SendTestNotification()
    {
      return String.Empty;
    }
  }
}
