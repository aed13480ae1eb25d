/*
 * Lets a plugin ask its manager to save settings or restart a plugin by ID.
 */
namespace Brarovo.Integration
{
    public interface IPluginsManager
    {
        void SavePluginSettings(int targetPluginId, string newSettingsAsString);

        void RestartPlugin(int pluginId);
    }
}
