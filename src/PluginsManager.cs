/*
 * Runs each enabled plugin in its own application domain wrapper and keeps it running. InitAll
 * tears down any previous set, loads the server settings, creates and configures a domain for each
 * enabled plugin and starts them all. It then starts a timer that restarts any plugin whose proxy
 * no longer answers. Plugins call back through IPluginsManager to save settings or restart
 * themselves. Changes to the domain list happen under syncObj, and Monitor locks are reentrant, so
 * InitAll calling CloseAll and the public RestartPlugin calling the private one nest on the same
 * thread without blocking.
 */
using System;
using System.Xml;
using System.Threading;
using System.Security.Policy;
using System.Collections.Generic;
using Brarovo.Framework.Common;


namespace Brarovo.Integration
{
    internal sealed class PluginsManager : MarshalByRefObject, IPluginsManager
    {
        private static readonly LogWrapper logWrapper = new LogWrapper(typeof(PluginsManager));

        /// <summary>
        /// Period of the liveness check. InitAll starts the timer with no delay, so the first check
        /// runs right after the plugins start.
        /// </summary>
        private const int CHECK_PLUGINS_TIMER_INTERVAL_MS = 10*1000;

        private Timer checkPluginsTimer;        
        private readonly IntegrationServer parentServer;
        /// <summary>
        /// Guards the domain list and the timer; initialization, teardown, checks and restarts all
        /// take it.
        /// </summary>
        private readonly object syncObj = new object();

        private readonly List<AppDomainWrapper> domains = new List<AppDomainWrapper>();
        private readonly ServerSettings settings = new ServerSettings();

        private PluginsManager() { }

        internal PluginsManager(IntegrationServer server)
            : this()
        {
            if (server == null) throw new BrarovoException("Parent IntegrationServer must be defined.");

            parentServer = server;
        }

        private AppDomainWrapper InitDomain(PluginSettingsElem pluginSettings)
        {
            lock (syncObj)
            {
                // The wrapper is added to the list before it is configured. If loading its
                // settings throws, the plugin stays listed and InitAll still tries to start it.
                var wrapper = new AppDomainWrapper(pluginSettings);                
                    
                wrapper.Domain.UnhandledException += ProcessUnhandledException;
                domains.Add(wrapper);

                logWrapper.Log.DebugFormat("Try to configure {0}", pluginSettings.PluginTypeName);
                // Settings are passed only when the entry had a settings element and the plugin
                // implements IPluginSetup. Other plugins get neither call.
                if (pluginSettings.PluginSettings != null &&
                    wrapper.PluginProxy is IPluginSetup)
                {
                    ((IPluginSetup)wrapper.PluginProxy).LoadSettings(pluginSettings.PluginSettings);    
                }

                // The plugin receives this manager across the domain boundary as a proxy and calls
                // SavePluginSettings and RestartPlugin through it.
                if (wrapper.PluginProxy is IPluginSetup)
                {
                    ((IPluginSetup)wrapper.PluginProxy).PluginManager = this;
                }
                
                return wrapper;
            }
        }

        internal void InitAll()
        {
            lock (syncObj)
            {
                try
                {
                    // Stops and clears any plugins and the timer left from a previous call, so
                    // InitAll can run again. The nested lock is reentrant.
                    CloseAll();

                    settings.Load();
                    LogFactory.Instance.SetLogThreshold(settings.LogThreshold);

                    for (var i = 0; i < settings.Count; i++)
                    {
                        // A disabled entry is skipped before any domain is created for it, so it
                        // is neither started nor checked.
                        if (!settings[i].Enabled)
                        {
                            logWrapper.Log.DebugFormat("Plugin '{0}' disabled. Init skipped.", settings[i].PluginID);
                            continue;
                        }

                        // A failure creating one plugin's domain is logged, and the remaining
                        // plugins still load.
                        try
                        {
                            logWrapper.Log.DebugFormat("Try to create AppDomainWrapper");
                            InitDomain(settings[i]);
                        }
                        catch (Exception ex)
                        {
                            logWrapper.Log.ErrorFormat("Error on plugin initialization '{0}': {1}", settings[i].PluginTypeName, ex);
                        }
                        
                    }
                    GC.GetTotalMemory(true);

                    // Only wrappers that reached the list are started. A start failure is logged,
                    // and later plugins still start.
                    foreach (var domainWrapper in domains)
                    {
                        try
                        {
                            logWrapper.Log.DebugFormat("Try start {0}", domainWrapper.PluginSettings.PluginTypeName);
                            domainWrapper.PluginProxy.Start();
                        }
                        catch (Exception ex)
                        {
                            logWrapper.Log.ErrorFormat("Error on plugin start up '{0}': {1}", domainWrapper.PluginSettings.PluginTypeName, ex);
                        }                        
                    }                    
                    
                    // Запускаем проверки живости плагинов
                    checkPluginsTimer = new Timer(CheckPlugins, null, 0, CHECK_PLUGINS_TIMER_INTERVAL_MS);
                }
                catch (Exception ex)
                {
                    // An error outside the per-plugin handlers, such as one from settings.Load,
                    // ends initialization here. Because the timer is created last, no liveness
                    // checks are scheduled in that case.
                    logWrapper.Log.Error("Unhandled exception on init plugins: " + ex);
                }
            }
        }

        private void CheckPlugins(object state)
        {
            // A tick that finds the lock held skips this round instead of waiting, so slow
            // restarts or a long initialization do not pile up timer callbacks. The next tick, ten
            // seconds later, tries again.
            if (!Monitor.TryEnter(syncObj))
                return;
            try
            {                               
                // Dead plugins are collected first, because restarting one removes and adds
                // wrappers, which would break enumeration of domains.
                var deadPlugins = new List<AppDomainWrapper>();
                foreach (var pluginWrapper in domains)
                {
                    if (!PluginIsAlive(pluginWrapper))
                         deadPlugins.Add(pluginWrapper);
                }

                if (deadPlugins.Count == 0)
                    // Плагинов для рестарта не обнаружено
                    return;

                logWrapper.Log.ErrorFormat("Found {0} unloaded plugins", deadPlugins.Count);
                
                foreach (var pluginWrapper in deadPlugins)
                {
                    RestartPlugin(pluginWrapper);
                }
            }
            catch (Exception ex)
            {
                logWrapper.Log.Error("Exception on plugins checking: " + ex);    
            }
            finally
            {
                Monitor.Exit(syncObj);   
            }
        }

        private void RestartPlugin(AppDomainWrapper domainWrapper)
        {
            lock (syncObj)
            {
                try
                {
                    logWrapper.Log.Debug("Restart plugin");

                    if (!PluginIsAlive(domainWrapper))
                    {
                        // A dead plugin's domain no longer answers, so a new domain takes its place.
                        // The full collection drops the dead proxy, which remoting would otherwise
                        // hand out again for the new plugin published under the same name.
                        domainWrapper.CleanUp();
                        domains.Remove(domainWrapper);
                        GC.GetTotalMemory(true);
                        // The new wrapper is already in the list and configured from the old
                        // entry; the steps below work on it.
                        domainWrapper = InitDomain(domainWrapper.PluginSettings);
                    }
                    // Whether it is still live or newly created, the plugin is stopped, given the
                    // settings just reloaded and started again. A restart therefore applies the
                    // freshly loaded settings rather than those the plugin was created with.
                    domainWrapper.PluginProxy.Stop();
                    settings.Load();

                    foreach (var pluginSetting in settings)
                    {
                        // Every entry with a matching ID is applied; entries without an ID got theirs
                        // in Load.
                        if (pluginSetting.PluginID == domainWrapper.PluginProxy.ID)
                        {
                            ((IPluginSetup)domainWrapper.PluginProxy).LoadSettings(pluginSetting.PluginSettings);
                        }
                    }
                    domainWrapper.PluginProxy.Start();
                }
                catch (Exception ex)
                {
                    logWrapper.Log.Error("Exception on restart plugin: " + ex);    
                }
            }
        }

        /// <summary>
        /// Logs an exception left unhandled in a plugin domain: as fatal when the runtime is
        /// terminating, and as an error otherwise.
        /// </summary>
        private static void ProcessUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var message = "Unhandled exception has been throw: " + e.ExceptionObject;
            if (e.IsTerminating)
            {
                logWrapper.Log.Fatal(message);                
            }
            else
            {
                logWrapper.Log.Error(message);
            }
        }


        /// <summary>
        /// Проверяет живость плагина. Если эксепшн, то плагин мертв-с.
        /// </summary>
        /// <param name="wrapper">Обертка с плагином.</param>
        private static bool PluginIsAlive(AppDomainWrapper wrapper)
        {
            try
            {
                // Any remote call serves as a ping. Reading Settings through a proxy whose domain
                // is gone throws, and any exception counts as dead.
                var ping = wrapper.PluginProxy.Settings;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal void CloseAll()
        {
            lock (syncObj)
            {
                // Disposing the timer first stops further scheduled checks. The field keeps the
                // disposed timer until InitAll replaces it.
                if (checkPluginsTimer != null)
                    checkPluginsTimer.Dispose();

                foreach (var wrapper in domains)
                {
                    // A dead plugin is dropped from the list without Stop or CleanUp being called
                    // on it.
                    if (!PluginIsAlive(wrapper))
                        continue;
                    try
                    {
                        wrapper.PluginProxy.Stop();
                    }
                    catch (Exception ex)
                    {
                        logWrapper.Log.Error("Exception on plugin stop: " + ex);
                    }
                    wrapper.CleanUp();
                }
                domains.Clear();
            }
        }



        /// <summary>
        /// Parses the text as XML and passes its root element, with the target ID, to the server
        /// settings. A malformed string, or a failure while saving, is logged and not rethrown, so
        /// the calling plugin sees no error.
        /// </summary>
        public void SavePluginSettings(int targetPluginId, string newSettingsAsString)
        {
            try
            {
                var serverSettings = new XmlDocument();
                serverSettings.LoadXml(newSettingsAsString);
                var element = serverSettings.DocumentElement;

                settings.SavePluginSettings(targetPluginId, element);

            }
            catch (Exception ex)
            {
                logWrapper.Log.Error("Exception on saving plugin's settings: " + ex);    
            }
        }

        /// <summary>
        /// Called through IPluginsManager; takes the lock so the list does not change while it is
        /// walked.
        /// </summary>
        public void RestartPlugin(int pluginId)
        {
            lock (syncObj)
            {
                try
                {
                    // Dead plugins are skipped, because reading ID through their proxy would
                    // throw.
                    foreach (var pluginWrapper in domains)
                    {
                        if (!PluginIsAlive(pluginWrapper))
                            continue;
                        if (pluginWrapper.PluginProxy.ID == pluginId)
                        {
                            // Returning right after the restart means the list, which a restart
                            // may change, is not enumerated any further.
                            RestartPlugin(pluginWrapper);
                            // должен быть только один плагин с таким ID
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logWrapper.Log.Error("Exception on plugins checking: " + ex);
                }
            }
        }

        /// <summary>
        /// A null lease means remoting never expires this object, so proxies held by plugins stay
        /// valid while the server runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
