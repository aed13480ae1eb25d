// Stands in for the maker's Brarovo framework (Brarovo.Framework.Common.RemotingHelper): publishes
// objects over System.Runtime.Remoting's IpcChannel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace Brarovo.Framework.Common
{
  public static class RemotingHelper
  {
    private sealed class Publication
    {
      internal IChannel Channel;
      internal MarshalByRefObject Instance;
      internal string Url;
    }

    // Per AppDomain, as statics are: the objects this domain published, by channel name.
    private static readonly Dictionary<string, Publication> publications = new Dictionary<string, Publication>();
    private static int channelCount;

    public static string GetChannelName(string name, int id)
    {
      return string.Format("{0}_{1}_{2}", name, id, Process.GetCurrentProcess().Id);
    }

    public static string GetObjectUrl(string channelName)
    {
      lock (publications)
        return publications[channelName].Url;
    }

    /// <summary>
    /// Registers an IPC channel (a new one for each call) and, when instance is given, publishes it
    /// there under channelName. Every call listens on a new port, so an object published again under
    /// the same name after its domain was unloaded is never confused with the old one.
    /// </summary>
    public static IChannel RegisterSingletonObjectLight<T>(T instance, string channelName) where T : MarshalByRefObject
    {
      if (channelName == null)
        channelName = GetChannelName(typeof(T).Name, Interlocked.Increment(ref channelCount));
      string portName = channelName + "_" + Guid.NewGuid().ToString("N");
      var properties = new Hashtable { { "name", channelName }, { "portName", portName } };
      var channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(),
                                   new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
      ChannelServices.RegisterChannel(channel, false);
      if (instance != null)
      {
        RemotingServices.Marshal(instance, channelName);
        lock (publications)
          publications[channelName] = new Publication { Channel = channel, Instance = instance, Url = "ipc://" + portName + "/" + channelName };
      }
      return channel;
    }

    public static void UnregisterSingletonObject(Type type, int id)
    {
      string channelName = GetChannelName(type.Name, id);
      Publication publication;
      lock (publications)
      {
        publication = publications[channelName];
        publications.Remove(channelName);
      }
      RemotingServices.Disconnect(publication.Instance);
      ChannelServices.UnregisterChannel(publication.Channel);
    }
  }
}
