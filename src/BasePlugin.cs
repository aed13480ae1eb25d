/*
 * Base for plugins that run inside their own AppDomain and are reached by reference from the host.
 * It keeps the plugin ID, state and manager link, sets up per-plugin logging and IPC publication
 * in Register, and forwards settings saves and restarts to the manager under its ID. Refresh and
 * error notifications go to each subscriber asynchronously, and a subscriber whose invocation
 * cannot be started is removed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using log4net.Appender;

using Brarovo.Framework.Common;

namespace Brarovo.Integration
{
  public abstract class BasePlugin : MarshalByRefObject, IPlugin, IIPCRegistrator, IPluginSetup
  {
    protected readonly LogWrapper logWrapper;
    private IPluginsManager pluginManager;

    public event PluginRefreshDelegate OnRefresh;

    public int ID { get; set; }

    public abstract String DisplayName { get; }

    public event PluginErrorDelegate OnError;

    /// <summary>
    /// Volatile because a worker thread reads State in its loop while Cancel, Start and Stop write
    /// it from another thread.
    /// </summary>
    private volatile PluginState state = PluginState.Stopped;

    protected BasePlugin()
    {
      logWrapper = new LogWrapper(GetType());
    }

    public PluginState State
    {
      get { return state; }
      protected internal set 
      { 
        // Setting the property calls InternalOnStateChanged; Start and Stop here write the field
        // directly and so skip that hook.
        state = value;
        InternalOnStateChanged(); 
      }
    }

    protected virtual void InternalOnStateChanged()
    {
    }

    protected void DumpEntryPoint()
    {
      // Skipping one frame makes frame 0 the method that called DumpEntryPoint, and its name is
      // what gets logged.
      var trace = new StackTrace(1, false);
      var methName = String.Format("Type={0} Instance={1} AppDomain={2} Thread={3} Method={4}",
                                   GetType(),
                                   GetHashCode(),
                                   AppDomain.CurrentDomain.Id,
                                   Thread.CurrentThread.ManagedThreadId,
                                   trace.GetFrame(0).GetMethod().Name);
      logWrapper.Log.Info("Entry point:" + methName);
    }

    public IPluginsManager PluginManager
    {
      get { return pluginManager; }
      set { pluginManager = value; }
    }

    public virtual BasePluginSettings Settings { get { return null; } set { } }

    public virtual Type GetControlPanelType()
    {
      return null;
    }

    public void SavePluginSettings(string newSettingsAsString)
    {
       PluginManager.SavePluginSettings(ID, newSettingsAsString);
    }

    public void RestartPlugin()
    {
      PluginManager.RestartPlugin(ID);
    }

    public void SetLogThreshold(string logThreshold)
    {
      LogFactory.Instance.SetLogThreshold(logThreshold);
    }

    public override object InitializeLifetimeService()
    {
      // Returning null gives the remoted object an infinite lease, so the proxy held by the host
      // does not expire.
      return null;
    }

    public virtual void Start()
    {
      state = PluginState.Running;
    }

    public virtual void Stop()
    {
      state = PluginState.Stopped;
    }

    public virtual void LoadSettings(string settingsXml)
    {
      logWrapper.Log.DebugFormat("Load plugin settings: {0}", settingsXml);
    }

    public abstract void Cancel();
    public virtual IAsyncResult BeginCancel()
    {
      throw new NotSupportedException();
    }
    public virtual void EndCancel(IAsyncResult asyncResult)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Sets up the per-plugin log file, publishes this object over IPC and checks that connection,
    /// then returns the plugin itself, which reaches the host as a cross-domain proxy.
    /// </summary>
    public IPlugin Register(int pluginId)
    {
      // For example, a type named MyPlugin with ID 3 logs to Logs\braratro-myplugin-3.log under
      // the domain's base directory, because the whole name is lower-cased.
      var fileName = AppDomain.CurrentDomain.BaseDirectory + @"Logs\" + string.Format("braratro-{0}-{1}.log", GetType().Name, pluginId).ToLower();
      LogFactory.Instance.Configure(fileName, "[%d] %5p [%t] (%M@%F:%L) - %m%n", new FileAppender.MinimalLock(), true, true, 90);
      RegisterSingletonObjectForUsingThroughIpc(pluginId);
      string url = RemotingHelper.GetObjectUrl(RemotingHelper.GetChannelName(typeof(IPlugin).Name, pluginId));
      // GetObject only builds a proxy; the ID read on the next line is what actually reaches the
      // published object, so a publishing failure surfaces inside Register.
      var plgPrx = (IPlugin)Activator.GetObject(typeof(IPlugin), url);
      int id = plgPrx.ID; //make connection with object on server side
      return this;
    }

    protected abstract void RegisterSingletonObjectForUsingThroughIpc(int pluginId);

    public void Unregister(int pluginId)
    {
      RemotingHelper.UnregisterSingletonObject(typeof(IPlugin), pluginId);
    }

    protected void RefreshSettings()
    {
      if (OnRefresh == null)
        return;
      // The invocation list is copied first so handlers can be removed during the loop.
      // BeginInvoke runs each handler on a pool thread without waiting, so an exception thrown
      // inside a handler is not seen here; only a failure to start the call removes the handler.
      var delegates = OnRefresh.GetInvocationList().Where(h => h != null).ToArray();
      foreach (PluginRefreshDelegate func in delegates)
      {
        try
        {
          func.BeginInvoke(null, null);
        }
        catch
        {
          OnRefresh -= func;
        }
      }
    }


    protected void RaiseOnErrorEvent(Exception ex)
    {
      if (OnError == null)
        return;
      var delegates = OnError.GetInvocationList().Where(h => h != null).ToArray();
      foreach (PluginErrorDelegate func in delegates)
      {
        try
        {
          // Same pattern as RefreshSettings, with the plugin's ID passed along with the exception.
          func.BeginInvoke(ID, ex, null, null);
        }
        catch
        {
          OnError -= func;
        }
      }
    }

    protected void RaiseEvent(EventHandler evt)
    {
      if (evt == null)
        return;
      Delegate[] delegates = evt.GetInvocationList().Where(h => h != null).ToArray();

      foreach (EventHandler func in delegates)
      {
        try
        {
          func.BeginInvoke(this, null, null, null);
        }
        catch
        {
          evt -= func;
        }
      }
    }
  }
}
