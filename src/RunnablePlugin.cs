/*
 * Base for plugins whose work runs on a dedicated thread at below-normal priority. Start first
 * stops any earlier run. Cancel asks the thread to stop through State and aborts it after 35
 * seconds. An unhandled exception on that thread unregisters the plugin and unloads its whole
 * AppDomain.
 */
using System;
using System.Threading;

namespace Brarovo.Integration
{
  public abstract class RunnablePlugin : BasePlugin
  {
    private const int CANCEL_TIMEOUT_MS = 35000;
    private Thread pluginThread;

    private bool fatalErrorOccured;

    protected abstract void ThreadEntry();

    public override void Start()
    {
      if (State != PluginState.Stopped)
        Stop();

      pluginThread = new Thread(InternalThreadEntry) { Priority = ThreadPriority.BelowNormal };
      // State is set to Running before the thread starts, so a ThreadEntry loop that runs while
      // the state is Running does not exit at once.
      State = PluginState.Running;
      pluginThread.Start();
    }

    public override void Stop()
    {
      if (State == PluginState.Stopped)
        return;
      Cancel();
    }

    private void InternalThreadEntry()
    {
      try
      {
        ThreadEntry();
      }
      catch (Exception e)
      {
        logWrapper.Log.Error("Unhandled exception has been throw: " + e);
        logWrapper.Log.Debug("Start domain unloading: " + ID);
        Unregister(ID);
        AppDomain.Unload(AppDomain.CurrentDomain);
      }
    }

    public override void Cancel()
    {
      if (State == PluginState.Stopped)
        return;
      State = PluginState.StopRequested;
      if (pluginThread != null)
      {
        pluginThread.Join(CANCEL_TIMEOUT_MS);
        if (pluginThread.ThreadState != ThreadState.Stopped)
          pluginThread.Abort();
      }
      State = PluginState.Stopped;
    }

    public bool FatalErrorOccured
    {
      get { return fatalErrorOccured; }
      protected set { fatalErrorOccured = value; }
    }
  }
}
