/*
 * Reads one plugin entry of the server settings XML from its attributes and uses defaults for any
 * attribute that is absent: ID -1, enabled, empty assembly and type names, and log threshold
 * DEBUG. The child settings element is kept as raw XML for the plugin to parse itself.
 */
using System.Xml;

using Brarovo.Framework.Xml;


namespace Brarovo.Integration
{
    internal sealed class PluginSettingsElem
    {
        public PluginSettingsElem(XmlNode settingsNode)
        {            
            PluginID = XmlHelper.GetAttrValue<int>(settingsNode, "pluginID", DefaultPluginId);
            Enabled = XmlHelper.GetAttrValue< bool >( settingsNode, "enabled", true );
            PluginAssemblyName = XmlHelper.GetAttrValue< string >( settingsNode, "assemblyName", string.Empty );
            PluginTypeName = XmlHelper.GetAttrValue< string >( settingsNode, "typeName", string.Empty );
            LogThreshold = XmlHelper.GetAttrValue<string>(settingsNode, "logThreshold", "DEBUG");
            
            var xmlElement = settingsNode.SelectSingleNode( "settings" );
            if( xmlElement != null)
            {
                // OuterXml includes the settings element itself. Without that child,
                // PluginSettings stays null, which PluginsManager.InitDomain checks before passing
                // settings on.
                PluginSettings = xmlElement.OuterXml;
            }
        }

        internal const int DefaultPluginId = -1;

        public int             PluginID            { get; set; }
        public bool            Enabled             { get; private set; }
        public string          PluginAssemblyName  { get; private set; }
        public string          PluginTypeName      { get; private set; }
        public string          PluginSettings      { get; private set; }
        public string          LogThreshold        { get; private set; }
    }
}
