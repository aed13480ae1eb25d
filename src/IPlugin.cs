using Brarovo.Framework.Common;
using System;

namespace Brarovo.Integration
{
    /// <summary>
    /// удаленно уточнить статус плагина (запущен ли?)
    /// </summary>
    public enum PluginState
    {
        /// <summary>
        /// Lifecycle of a plugin as reported to remote callers.
        /// </summary>
        RunRequested,   // запуск
        Running,        // работает
        StopRequested,  // запрошена остановка
        Stopped,        // не работает
    }

    public delegate void PluginRefreshDelegate();

    public delegate void PluginErrorDelegate( int pluginId, Exception ex );

    public interface IPlugin
    {
        /// <summary>
        /// Событие возникает, когда надо, чтобы данные обновились на клиенте
        /// </summary>
        event PluginRefreshDelegate OnRefresh;

        event PluginErrorDelegate OnError;

        void Start();

        void Stop();

        PluginState State { get; }

        /// <summary>
        /// Устанавливает порог уровня логгирования.
        /// </summary>
        /// <param name="logThreshold">Уровень логгирования.</param>
        void SetLogThreshold( string logThreshold );

        /// <summary>
        /// Matched against PluginSettingsElem.PluginID when settings are reapplied on restart.
        /// </summary>
        int ID { get; set; }

        string DisplayName { get; }

        /// <summary>
        /// The manager reads this as its liveness probe, so the getter must stay cheap and not
        /// throw while the plugin lives.
        /// </summary>
        BasePluginSettings Settings { get; set; }

        Type GetControlPanelType();

        void SavePluginSettings(string newSettingsAsString);
        void RestartPlugin();
    }
}
