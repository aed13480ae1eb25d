/*
 * Loads the host's plugin list from IntegrationServerSettings.xml in the application base
 * directory and writes one plugin's settings element back to that file. Load reads the version,
 * the log threshold and each plugin element, then numbers the plugins that have no ID above the
 * highest one present. SavePluginSettings repeats that numbering on the file's nodes so it finds
 * the same plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using log4net;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration
{
  internal sealed class ServerSettings : List<PluginSettingsElem>
  {
    private const string SETTINGS_FILE_NAME = "IntegrationServerSettings.xml";

    private static readonly LogWrapper logWrapper = new LogWrapper(typeof (ServerSettings));
    public int Version { get; private set; }

    public string LogThreshold { get; private set; }

    public void Load()
    {
      Clear();
      string fileName = AppDomain.CurrentDomain.BaseDirectory + SETTINGS_FILE_NAME;
      if (!File.Exists(fileName))
        throw new BrarovoException(string.Format("Settings file not found: '{0}'", fileName));
      var doc = new XmlDocument();
      doc.Load(fileName);

      Version = XmlHelper.GetAttrValue(doc.DocumentElement, "version", 1);
      LogThreshold = XmlHelper.GetAttrValue(doc.DocumentElement, "logThreshold", "DEBUG");
      XmlNodeList pluginsNode = doc.DocumentElement.SelectNodes("//plugin");
      foreach (XmlNode pluginNode in pluginsNode)
        Add(new PluginSettingsElem(pluginNode));
      SetPluginIds();
    }

    private void SetPluginIds()
    {
      // Max throws on an empty sequence, so a file with no plugin elements makes Load fail.
      // Otherwise, with one plugin at ID 5 and two without an ID, the two get 6 and 7 in document
      // order.
      int maxId = (from item in this select item.PluginID).Distinct().Max();
      foreach (PluginSettingsElem setting in this.Where(item => item.PluginID == PluginSettingsElem.DefaultPluginId))
        setting.PluginID = ++maxId;
    }

    public void SavePluginSettings(int targetPluginId, XmlNode newSettingsNode)
    {
      // Locking on this object makes concurrent saves through it run one at a time, and the file
      // is reread on each save so earlier saves are kept.
      lock (this)
      {
        try
        {
          string fileName = AppDomain.CurrentDomain.BaseDirectory + SETTINGS_FILE_NAME;
          var doc = new XmlDocument();
          doc.Load(fileName);
          XmlNodeList pluginsNode = doc.DocumentElement.SelectNodes("//plugin");

          if (pluginsNode == null)
            return;
          
          // DefaultIfEmpty makes a file with no plugin elements give 0 here instead of throwing.
          int maxId = (from XmlNode item in pluginsNode select XmlHelper.GetAttrValue(item, "pluginID", PluginSettingsElem.DefaultPluginId)).DefaultIfEmpty().Max();
          foreach (XmlNode pluginNode in pluginsNode)
          {
            int pluginID = PluginSettingsElem.DefaultPluginId;
            XmlNode nodeID = pluginNode.Attributes != null ? pluginNode.Attributes["pluginID"] : null;
            if (nodeID != null)
            {
              // An unparsable value makes TryParse set 0 rather than the default ID, so such a
              // node is not renumbered.
              int.TryParse(nodeID.Value, out pluginID);
            }
            // A pluginID of -1, or none, gets the ID that SetPluginIds gave it on Load.
            if (pluginID == PluginSettingsElem.DefaultPluginId)
              pluginID = ++maxId;
            if (targetPluginId == pluginID)
            {
              XmlNode settingsNode = pluginNode.SelectSingleNode("settings");
              XmlNode nodeToWrite = doc.ImportNode(newSettingsNode, true);
              // Replaces the settings child of each matching plugin, or adds one where it has none;
              // the new node is imported first because it comes from another document.
              if (settingsNode == null)
                pluginNode.AppendChild(nodeToWrite);
              else
                pluginNode.ReplaceChild(nodeToWrite, settingsNode);
            }
          }
          XmlHelper.Save(doc, fileName);
          logWrapper.Log.InfoFormat("Successfully saved the {0} plugin settings.", targetPluginId);
        }
        catch (Exception ex)
        {
          logWrapper.Log.Error(string.Format("Failed save {0} plugin settings.",targetPluginId),ex);
          // The failure is logged and then rethrown so the caller still sees it; the lock is
          // released as the exception leaves the block.
          throw;
        }
      }
    }
  }
}
