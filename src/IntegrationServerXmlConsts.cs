/*
 * Names of the elements and attributes in the integration server settings XML: the root with its
 * version, the plugins list, and each plugin's ID, enabled flag, assembly and type names, settings
 * and log threshold.
 */
namespace Brarovo.Integration
{
    public static class IntegrationServerXmlConsts
    {
        public const string RootNode        = "integrationServerSettings";
        public const string Version         = "version";

        public const string PluginsNode     = "plugins";
        public const string Plugin          = "plugin";

        public const string PluginID        = "pluginID";
        public const string PluginEnabled   = "enabled";
        public const string AssemblyName    = "assemblyName";
        public const string TypeName        = "typeName";
        public const string Settings        = "settings";

        public const string LogThreshold    = "logThreshold";
    }
}
