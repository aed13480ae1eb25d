/*
 * Loads one plugin into its own AppDomain and keeps the cross-domain proxy, the plugin's settings
 * entry and the IPC channel registered for the host's PluginsManager. The constructor creates the
 * domain, registers the manager, asks the loaded object to register itself under its plugin ID and
 * passes on the log threshold. CleanUp unloads the domain and then unregisters that channel.
 */
using System;

using log4net;
using System.Runtime.Remoting.Channels;

using Brarovo.Framework.Common;

namespace Brarovo.Integration
{
  internal sealed class AppDomainWrapper
  {
    private static readonly LogWrapper logWrapper = new LogWrapper(typeof(AppDomainWrapper));

    internal AppDomain Domain { get; private set; }
    internal IPlugin PluginProxy { get; private set; }
    internal PluginSettingsElem PluginSettings { get; private set; }

    /// <summary>
    /// Assigned only inside the constructor's try block, so it stays null if registering the
    /// channel throws; CleanUp checks for that before unregistering.
    /// </summary>
    private readonly IChannel pluginChannel;

    internal AppDomainWrapper(PluginSettingsElem settings)
    {
      PluginSettings = settings;

      IIPCRegistrator obj = AssemblyHelper.CreateAppDomainAndGetInstanceFrom<IIPCRegistrator>(PluginSettings.PluginAssemblyName, PluginSettings.PluginTypeName, Array.Empty<string>(), out AppDomain dom);
      Domain = dom;

      // The manager is registered before Register is called so the plugin can reach it back over
      // IPC. A failure unloads the domain and unregisters the channel, as no wrapper is left to
      // do it.
      try
      {
        pluginChannel = RemotingHelper.RegisterSingletonObjectLight<PluginsManager>(null, null);
        PluginProxy = obj.Register(PluginSettings.PluginID);
        PluginProxy.ID = PluginSettings.PluginID;
        PluginProxy.SetLogThreshold(settings.LogThreshold);
      }
      catch
      {
        CleanUp();
        throw;
      }

      logWrapper.Log.InfoFormat("{0} loaded into AppDomain={1}", PluginSettings.PluginAssemblyName, dom.Id);
      logWrapper.Log.InfoFormat("Instance of {0} created", PluginSettings.PluginTypeName);
    }

    internal void CleanUp()
    {
      UnloadDomain();
      if (pluginChannel != null)
        ChannelServices.UnregisterChannel(pluginChannel);
    }

    internal void UnloadDomain()
    {
      if (Domain == null)
        return;

      try
      {
        AppDomain.Unload(Domain);
      }
      catch (Exception e)
      {
        logWrapper.Log.Error("Exception on domain unloading: " + e);
      }
      // Domain and PluginProxy are cleared even when Unload throws, so a second call returns at
      // once.
      Domain = null;
      PluginProxy = null;
    }
  }
}
