/*
 * An example cyclic plugin that logs one heartbeat line each time Operation is called. It keeps a
 * single settings object that Settings hands out and LoadSettings fills from XML. It publishes
 * itself for IPC on a channel named from IPlugin and its plugin id.
 */
using System;

using Brarovo.Framework.Common;

namespace Brarovo.Integration.Examples
{
  [Serializable]
  public sealed class HeartbeatPluginSettings : CyclicStatelessPluginSettings
  {
  }

  /// <summary>
  /// A cyclic plugin: writes one line to its own log on each run of its schedule.
  /// </summary>
  public sealed class HeartbeatPlugin : CyclicStatelessPlugin
  {
    private readonly HeartbeatPluginSettings settings = new HeartbeatPluginSettings();

    public override string DisplayName { get { return "Heartbeat"; } }

    public override BasePluginSettings Settings { get { return settings; } }

    public override void LoadSettings(string settingsXml)
    {
      // The base class reads its share of the XML first, then the plugin's own settings object is
      // filled from the same text.
      base.LoadSettings(settingsXml);
      settings.Load(settingsXml);
    }

    public override void Operation()
    {
      logWrapper.Log.InfoFormat("Heartbeat of plugin {0} at {1}", ID, DateTime.Now);
    }

    protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
    {
      RemotingHelper.RegisterSingletonObjectLight(this, RemotingHelper.GetChannelName(typeof(IPlugin).Name, pluginId));
    }
  }
}
