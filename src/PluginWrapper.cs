/*
 * Host-side wrapper around a plugin proxy that re-raises the plugin's error and refresh events to
 * its own subscribers and exposes the plugin's ID, name and state. Because it derives from
 * MarshalByRefObject, the plugin can call its subscribed handlers back across the domain boundary
 * by reference.
 */
using System;

using Brarovo.Framework.Common;

namespace Brarovo.Integration
{
  public sealed class PluginWrapper : MarshalByRefObject
  {
    private readonly IPlugin pluginProxy;

    public PluginWrapper(IPlugin pluginProxy)
    {
      if (pluginProxy == null)
        throw new BrarovoException("Plugin proxy must be defined.");
      this.pluginProxy = pluginProxy;
      this.pluginProxy.OnError += Plugin_OnError;
      this.pluginProxy.OnRefresh += PluginProxyOnRefresh;
    }

    public bool IsAlive()
    {
      try
      {
        // Any call on the proxy will do. If it throws, for example after the plugin's domain has
        // been unloaded, the plugin is reported as not alive.
        var settings = pluginProxy.Settings;
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public int ID
    {
      get { return pluginProxy.ID; }
    }

    public String DisplayName
    {
      get { return pluginProxy.DisplayName; }
    }

    public PluginState State
    {
      get { return pluginProxy.State; }
    }

    public IPlugin Plugin
    {
      get { return pluginProxy; }
    }

    public event PluginErrorDelegate OnError;

    public event PluginRefreshDelegate OnRefresh;

    public void Plugin_OnError(int pluginId, Exception ex)
    {
      if (OnError != null)
        OnError(pluginId, ex);
    }

    public void PluginProxyOnRefresh()
    {
      if (OnRefresh != null)
        OnRefresh();
    }

    public bool FatalErrorOccured
    {
      get
      {
        return pluginProxy is RunnablePlugin &&
               ((RunnablePlugin) pluginProxy).FatalErrorOccured;
      }
    }
  }
}
