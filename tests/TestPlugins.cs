/*
 * Plugins driven by the server tests. TestPluginSettings adds a fail flag to the cyclic settings.
 * The cyclic plugin records each Operation call and can raise its events when a test asks. The
 * runnable plugin has a worker that waits for a stop and a Settings probe that can be made to fail
 * once. Both plugins let the base class read the XML before filling their own settings object, and
 * both publish themselves for IPC on a channel named from IPlugin and the plugin id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Tests
{
  [Serializable]
  public sealed class TestPluginSettings : CyclicStatelessPluginSettings
  {
    public bool Fail { get; private set; }

    public override void Load(XmlNode settingsNode)
    {
      base.Load(settingsNode);
      // Read from the fail attribute of the settings element; it is false when the attribute is
      // missing.
      Fail = XmlHelper.GetAttrValue(settingsNode, "fail", false);
    }
  }

  /// <summary>
  /// A cyclic plugin that records its attempts, fails them when its settings say fail="true", and
  /// lets a test raise its events.
  /// </summary>
  public sealed class TestCyclicPlugin : CyclicStatelessPlugin
  {
    private readonly TestPluginSettings settings = new TestPluginSettings();
    /// <summary>
    /// Locked because Operation adds to it on the plugin's thread while tests read Attempts through
    /// the proxy.
    /// </summary>
    private readonly List<DateTime> attempts = new List<DateTime>();

    public override string DisplayName { get { return "Test cyclic plugin"; } }

    public override BasePluginSettings Settings { get { return settings; } }

    public int DomainId { get { return AppDomain.CurrentDomain.Id; } }
    public bool HasManager { get { return PluginManager != null; } }
    /// <summary>
    /// Returns a copy taken under the lock, so callers get a snapshot rather than the live list.
    /// </summary>
    public DateTime[] Attempts { get { lock (attempts) return attempts.ToArray(); } }

    public override void LoadSettings(string settingsXml)
    {
      base.LoadSettings(settingsXml);
      settings.Load(settingsXml);
    }

    public override void Operation()
    {
      // Recorded before the fail check, so failed attempts are counted too.
      lock (attempts)
        attempts.Add(DateTime.Now);
      logWrapper.Log.Debug("Operation attempt");
      if (settings.Fail)
        throw new InvalidOperationException("Operation failed");
    }

    public override void OnStop()
    {
      logWrapper.Log.Info("Operation loop stopped");
    }

    public void RaiseError(string message)
    {
      // Wraps the message in BrarovoException so that the test can compare the forwarded message.
      RaiseOnErrorEvent(new BrarovoException(message));
    }

    public void Refresh()
    {
      RefreshSettings();
    }

    public void SetFatalError()
    {
      FatalErrorOccured = true;
    }

    protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
    {
      RemotingHelper.RegisterSingletonObjectLight(this, RemotingHelper.GetChannelName(typeof(IPlugin).Name, pluginId));
    }
  }

  /// <summary>
  /// A runnable plugin whose worker thread waits for a stop, or fails at once when its settings say
  /// fail="true"; its Settings probe can be made to fail once.
  /// </summary>
  public sealed class TestRunnablePlugin : RunnablePlugin
  {
    private readonly TestPluginSettings settings = new TestPluginSettings();

    public override string DisplayName { get { return "Test runnable plugin"; } }

    public bool FailNextProbe { get; set; }

    public override BasePluginSettings Settings
    {
      get
      {
        // Cleared before throwing, so only one probe fails and the next read returns the settings.
        if (FailNextProbe)
        {
          FailNextProbe = false;
          throw new InvalidOperationException("Probe failed");
        }
        return settings;
      }
    }

    public int Starts { get; private set; }

    public override void LoadSettings(string settingsXml)
    {
      base.LoadSettings(settingsXml);
      settings.Load(settingsXml);
    }

    public override void Start()
    {
      // Counts every Start on this object, including restarts by the server.
      Starts++;
      base.Start();
    }

    protected override void ThreadEntry()
    {
      // An exception from the worker is how the tests make this plugin's domain unload itself.
      if (settings.Fail)
        throw new InvalidOperationException("Worker failed");
      // Polls State every 50 ms, so the thread ends soon after the state leaves Running.
      while (State == PluginState.Running)
        Thread.Sleep(50);
    }

    protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
    {
      RemotingHelper.RegisterSingletonObjectLight(this, RemotingHelper.GetChannelName(typeof(IPlugin).Name, pluginId));
    }
  }
}
