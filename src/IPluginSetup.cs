/*
 * Plugins that implement this receive their XML settings and a manager reference from
 * PluginsManager.
 */
namespace Brarovo.Integration
{
    public interface IPluginSetup
    {
        void LoadSettings(string settingsXml);

        IPluginsManager PluginManager { set; }
    }
}
