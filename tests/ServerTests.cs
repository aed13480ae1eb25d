/*
 * End-to-end server tests. Each test writes the settings file, starts IntegrationServer inside a
 * fresh domain via InServerDomain, and checks plugins through their remoting proxies, the settings
 * file and the log files. The static server and serverLogMark exist once per domain, so each test
 * gets its own copies. DomainTest.Run shuts down any server a test leaves running before that
 * domain is unloaded. Parallel runs are switched off at assembly level because every test shares
 * the settings file, the Logs folder and fixed HTTP ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

using Brarovo.Integration.Examples;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Integration.Tests
{
  /// <summary>
  /// The real IntegrationServer on a settings file beside the test assembly, with plugins from the
  /// test and example assemblies, each in its own AppDomain. Each test runs in a server domain of its
  /// own, based in the test folder with the trailing separator that a process's base folder has.
  /// </summary>
  public sealed class ServerTests
  {
    /// <summary>
    /// Every server domain uses the test folder as its base, so each domain resolves this to the
    /// same file.
    /// </summary>
    internal static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntegrationServerSettings.xml");
    /// <summary>
    /// Set by StartServer and cleared by ShutDown. If a test leaves it set, DomainTest.Run shuts it
    /// down.
    /// </summary>
    private static IntegrationServer server;
    /// <summary>
    /// Length of the server log before this test started, since the file may already hold lines
    /// from earlier tests; ServerLog reads only what comes after it.
    /// </summary>
    private static long serverLogMark;

    /// <summary>
    /// Serializable so that DoCallBack can copy the object, with its delegate, into the server
    /// domain.
    /// </summary>
    [Serializable]
    private sealed class DomainTest
    {
      internal CrossAppDomainDelegate Test;

      // Assertion exceptions cannot cross domains, so their text is carried in one that can.
      internal void Run()
      {
        try
        {
          Test();
        }
        catch (Exception e)
        {
          // e.ToString() keeps the original exception type, message and stack trace in the new
          // exception's message.
          throw new InvalidOperationException(e.ToString());
        }
        finally
        {
          // Runs after failures too, so plugin domains and HTTP listeners are stopped before the
          // server domain is unloaded.
          if (server != null)
            server.ShutDown();
        }
      }
    }

    internal static void InServerDomain(CrossAppDomainDelegate test)
    {
      // TrimEnd followed by one appended separator gives exactly one trailing separator, whether
      // or not BaseDirectory already ended with one.
      var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar };
      AppDomain domain = AppDomain.CreateDomain("Server", null, setup);
      try
      {
        // DoCallBack blocks until the test has run in the new domain; an exception thrown by Run
        // comes back out here.
        domain.DoCallBack(new DomainTest { Test = test }.Run);
      }
      finally
      {
        // Unloading in finally drops that domain's statics and anything the test left behind, even
        // when the test failed.
        AppDomain.Unload(domain);
      }
    }

    internal static void WriteSettings(string rootAttributes, params string[] plugins)
    {
      // Overwrites the whole file. rootAttributes go raw into the root element, and the plugin
      // fragments are concatenated inside plugins.
      File.WriteAllText(SettingsFile, "<integrationServerSettings " + rootAttributes + "><plugins>" + string.Concat(plugins) + "</plugins></integrationServerSettings>");
    }

    internal static string Plugin(int id, Type type, string settings, string attributes = "", string settingsAttributes = "")
    {
      // {3} adds attributes to the plugin element, {5} adds settingsAttributes to the settings
      // element, and {4} places the settings XML inside it. Example: Plugin(3,
      // typeof(TestCyclicPlugin), "") gives pluginID='3', the assembly's simple name plus .dll,
      // the full type name and an empty settings element.
      return string.Format("<plugin pluginID='{0}' assemblyName='{1}.dll' typeName='{2}' {3}><settings {5}>{4}</settings></plugin>",
                           id, type.Assembly.GetName().Name, type.FullName, attributes, settings, settingsAttributes);
    }

    /// <summary>
    /// Operation settings whose schedule started minutesAgo, so a plugin runs at once when that is a
    /// whole interval or more.
    /// </summary>
    internal static string Ops(int minutesAgo, int intervalInMin, string attributes = "")
    {
      // {0:s} writes local time in sortable form without an offset. Example: Ops(90, 60) starts a
      // 60-minute schedule 90 minutes ago, so one interval has already passed.
      return string.Format("<operationSettings startTime='{0:s}' intervalInMin='{1}' {2}/>", DateTime.Now.AddMinutes(-minutesAgo), intervalInMin, attributes);
    }

    private static string LogPath(string fileName)
    {
      return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", fileName);
    }

    private static string ReadLog(string fileName, long from = 0)
    {
      // FileShare.ReadWrite allows reading while the log appender still holds the file open for
      // writing.
      using (var stream = new FileStream(LogPath(fileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        // Skips everything before the mark, so only text written since then is returned.
        stream.Seek(from, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
      }
    }

    private static void WaitFor(Func<bool> condition, int seconds)
    {
      var until = DateTime.Now.AddSeconds(seconds);
      // Polls every 100 ms until the condition holds or the time runs out. The final assert then
      // makes a timeout fail the test.
      while (!condition() && DateTime.Now < until)
        Thread.Sleep(100);
      Assert.True(condition());
    }

    private static void StartServer(string rootAttributes, params string[] plugins)
    {
      WriteSettings(rootAttributes, plugins);
      var serverLog = new FileInfo(LogPath(IntegrationServer.LOG_FILE_NAME));
      // A missing log counts as length 0, so the whole file is read later.
      serverLogMark = serverLog.Exists ? serverLog.Length : 0;
      server = new IntegrationServer();
      server.StartUp();
    }

    private static string ServerLog()
    {
      return ReadLog(IntegrationServer.LOG_FILE_NAME, serverLogMark);
    }

    private static void ShutDown()
    {
      server.ShutDown();
      // Clearing server keeps DomainTest.Run from shutting the same server down a second time.
      server = null;
    }

    private static List<AppDomainWrapper> Domains()
    {
      const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
      // Reads the private pluginsManager and domains fields by reflection; renaming either field
      // breaks Domains and Proxy.
      object manager = typeof(IntegrationServer).GetField("pluginsManager", Private).GetValue(server);
      return (List<AppDomainWrapper>)typeof(PluginsManager).GetField("domains", Private).GetValue(manager);
    }

    private static T Proxy<T>(int pluginId)
    {
      // Single throws when no wrapper, or more than one, carries the id. PluginProxy reaches into
      // that plugin's own domain.
      return (T)Domains().Single(d => d.PluginSettings.PluginID == pluginId).PluginProxy;
    }

    [Fact]
    public void StartUpLoadsEnabledPluginsIntoOwnDomainsAndShutDownStopsThem()
    {
      InServerDomain(() =>
      {
        // Plugin 12 is disabled, so only one domain is expected and the server log must record the
        // skip.
        StartServer("", Plugin(11, typeof(TestCyclicPlugin), Ops(90, 60)),
                    Plugin(12, typeof(TestCyclicPlugin), Ops(90, 60), "enabled='false'"));
        var plugin = Proxy<TestCyclicPlugin>(11);

        Assert.Single(Domains());
        // DomainId is evaluated inside the plugin, so it gives the plugin domain's id, not this
        // one.
        Assert.NotEqual(AppDomain.CurrentDomain.Id, plugin.DomainId);
        Assert.Equal(60, ((TestPluginSettings)plugin.Settings).OperationSettings.IntervalInMin);
        Assert.True(plugin.HasManager);
        Assert.Equal(PluginState.Running, plugin.State);
        // The server name ends with the current process id in brackets.
        Assert.Equal("IntegrationServer [" + Process.GetCurrentProcess().Id + "]", server.Name);
        Assert.Contains("Plugin '12' disabled. Init skipped.", ServerLog());

        ShutDown();
        // The plugin's domain is unloaded by shutdown, so any call through the old proxy throws
        // AppDomainUnloadedException.
        Assert.Throws<AppDomainUnloadedException>(() => plugin.State);
        // Plugin logs are named braratro-, the lower-cased type name, then the plugin id.
        Assert.Contains("Operation loop stopped", ReadLog("braratro-testcyclicplugin-11.log"));
      });
    }

    [Fact]
    public void CommandProcessorAnswersHttpCommands()
    {
      InServerDomain(() =>
      {
        StartServer("", Plugin(21, typeof(ExampleCommandProcessor), "<urlsMapping><mapping url='http://localhost:18085/test/'/></urlsMapping>"));
        var client = new HttpClient();

        // The lower-case path still reaches EchoCommand, and each query parameter comes back on
        // its own line in query order.
        var echo = client.GetAsync("http://localhost:18085/test/echo?a=1&b=two").Result;
        Assert.Equal("a=1\nb=two\n", echo.Content.ReadAsStringAsync().Result);
        var processor = Proxy<IPlugin>(21);
        Assert.NotNull(processor.Settings);
        // A restart between the two requests checks that the plugin answers on the same URL
        // afterwards.
        processor.RestartPlugin();
        var sum = client.PostAsync("http://localhost:18085/test/Sum", new StringContent("<numbers><n>1</n><n>2.5</n></numbers>")).Result;
        Assert.Equal("3.5\n", sum.Content.ReadAsStringAsync().Result);
        // An unregistered command name gives 404, and a body that does not deserialize as the
        // command's XML gives 406.
        Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("http://localhost:18085/test/Nope").Result.StatusCode);
        Assert.Equal((HttpStatusCode)406, client.PostAsync("http://localhost:18085/test/Sum", new StringContent("not xml")).Result.StatusCode);
        // DumpRequest is not among the example's registered commands, yet its answer must be a
        // dump of the request that includes RawUrl.
        Assert.Contains("RawUrl", client.GetAsync("http://localhost:18085/test/DumpRequest").Result.Content.ReadAsStringAsync().Result);

        processor.Stop();
        Assert.Equal(PluginState.Stopped, processor.State);
      });
    }

    [Fact]
    public void SavedSettingsReachTheFileAndRestartLoadsThem()
    {
      InServerDomain(() =>
      {
        // The -1 entry is expected to be renumbered 33, one above the largest id, and is saved
        // back under that number.
        StartServer("", Plugin(31, typeof(TestRunnablePlugin), Ops(90, 60)), Plugin(32, typeof(TestRunnablePlugin), Ops(90, 60)),
                    Plugin(-1, typeof(TestRunnablePlugin), Ops(90, 60)));
        var plugin = Proxy<TestRunnablePlugin>(31);
        var settings = (TestPluginSettings)plugin.Settings;
        settings.OperationSettings.IntervalInMin = 30;
        var unnumbered = Proxy<TestRunnablePlugin>(33);
        var unnumberedSettings = (TestPluginSettings)unnumbered.Settings;
        unnumberedSettings.OperationSettings.IntervalInMin = 45;

        // Each save may replace only its own plugin's operation settings. In file order 31, 32 and
        // the renumbered entry, that gives 30, 60 and 45.
        plugin.SavePluginSettings(settings.GetSettingsAsString());
        unnumbered.SavePluginSettings(unnumberedSettings.GetSettingsAsString());
        var intervals = XDocument.Load(SettingsFile).Descendants("operationSettings").Select(o => (string)o.Attribute("intervalInMin"));
        Assert.Equal(new[] { "30", "60", "45" }, intervals);

        // The restart reloads settings from the file. Starts reaching 2 through the same proxy
        // shows the plugin object itself was started again.
        plugin.RestartPlugin();
        Assert.Equal(2, plugin.Starts);
        Assert.Equal(PluginState.Running, plugin.State);
        var reloaded = ((TestPluginSettings)plugin.Settings).OperationSettings;
        Assert.Equal(30, reloaded.IntervalInMin);
        Assert.Equal(settings.OperationSettings.StartTime, reloaded.StartTime);
      });
    }

    [Fact]
    public void LivenessCheckRestartsPluginWhoseProbeFails()
    {
      InServerDomain(() =>
      {
        StartServer("", Plugin(41, typeof(TestRunnablePlugin), ""));
        var plugin = Proxy<TestRunnablePlugin>(41);
        // The next read of Settings throws, and the server's liveness check is expected to restart
        // the plugin within 15 seconds.
        plugin.FailNextProbe = true;

        WaitFor(() => plugin.Starts == 2, 15);
        Assert.Contains("Found 1 unloaded plugins", ServerLog());
      });
    }

    [Fact]
    public void LivenessCheckFindsPluginWhoseWorkerUnloadedItsDomain()
    {
      InServerDomain(() =>
      {
        var pluginLog = new FileInfo(LogPath("braratro-testrunnableplugin-42.log"));
        // Only log text written after this mark is counted, since the plugin log may hold lines
        // from earlier runs.
        long pluginLogMark = pluginLog.Exists ? pluginLog.Length : 0;
        // fail='true' sits on the settings element, so ThreadEntry throws as soon as the worker
        // starts.
        StartServer("", Plugin(42, typeof(TestRunnablePlugin), "", "", "fail='true'"));

        // The worker of the plugin that came back in a new domain fails again.
        WaitFor(() => Regex.Matches(ReadLog(pluginLog.Name, pluginLogMark), "Start domain unloading").Count >= 2, 15);
        Assert.Contains("Found 1 unloaded plugins", ServerLog());
        // The plugin brought back after its domain unloaded must restart without an exception
        // being logged.
        Assert.DoesNotContain("Exception on restart plugin", ServerLog());
        ShutDown();
        Assert.Contains("shut down finished", ServerLog());
      });
    }

    [Fact]
    public void PluginWrapperForwardsEventsAndTellsLiveness()
    {
      InServerDomain(() =>
      {
        StartServer("", Plugin(51, typeof(TestCyclicPlugin), Ops(90, 60)));
        var plugin = Proxy<TestCyclicPlugin>(51);
        // A separate wrapper around the proxy, so event forwarding is tested apart from the
        // server's own wrapper.
        var wrapper = new PluginWrapper(plugin);
        var error = new ManualResetEvent(false);
        var refresh = new ManualResetEvent(false);
        string errorSeen = null;
        // The handlers set wait handles because the events can arrive on another thread; each wait
        // allows five seconds.
        wrapper.OnError += (id, ex) => { errorSeen = id + ":" + ex.Message; error.Set(); };
        wrapper.OnRefresh += () => refresh.Set();

        plugin.RaiseError("boom");
        plugin.Refresh();
        Assert.True(error.WaitOne(5000));
        Assert.Equal("51:boom", errorSeen);
        Assert.True(refresh.WaitOne(5000));
        // IsAlive is true while the plugin's domain is loaded, and FatalErrorOccured follows the
        // plugin's own flag.
        Assert.True(wrapper.IsAlive());
        Assert.False(wrapper.FatalErrorOccured);
        plugin.SetFatalError();
        Assert.True(wrapper.FatalErrorOccured);

        ShutDown();
        // After shutdown the plugin domain is gone, so IsAlive must answer false.
        Assert.False(wrapper.IsAlive());
      });
    }

    [Fact]
    public void CyclicPluginRunsAtOnceRetriesAndStopsPromptly()
    {
      InServerDomain(() =>
      {
        // Plugin 61 fails every attempt, allowing 3 attempts 300 ms apart. Plugin 62 sets
        // attemptCount to 0 and must still run once.
        StartServer("", Plugin(61, typeof(TestCyclicPlugin), Ops(90, 60, "attemptCount='3' attemptDelayInMs='300'"), "", "fail='true'"),
                    Plugin(62, typeof(TestCyclicPlugin), Ops(90, 60, "attemptCount='0'")));
        var plugin = Proxy<TestCyclicPlugin>(61);

        WaitFor(() => plugin.Attempts.Length == 3 && Proxy<TestCyclicPlugin>(62).Attempts.Length == 1, 5);
        // The extra 1.5 s shows no fourth attempt follows, since the next tick is an hour away.
        Thread.Sleep(1500);
        var attempts = plugin.Attempts;
        Assert.Equal(3, attempts.Length);
        // Each gap between attempts must be at least 290 ms, allowing 10 ms of timer slack under
        // the 300 ms delay.
        Assert.All(attempts.Skip(1).Zip(attempts, (next, previous) => next - previous), gap => Assert.True(gap.TotalMilliseconds >= 290));

        // Shutdown must finish within 5 s even though the plugin is waiting for a tick an hour
        // away.
        var watch = Stopwatch.StartNew();
        ShutDown();
        Assert.True(watch.Elapsed.TotalSeconds < 5);
      });
    }

    [Fact]
    public void LogThresholdsOfServerAndPluginsTakeEffect()
    {
      InServerDomain(() =>
      {
        // The server logs at INFO, while plugin 71 logs at DEBUG and plugin 72 at INFO.
        StartServer("logThreshold='INFO'", Plugin(71, typeof(TestCyclicPlugin), Ops(90, 60), "logThreshold='DEBUG'"),
                    Plugin(72, typeof(TestCyclicPlugin), Ops(90, 60), "logThreshold='INFO'"));
        WaitFor(() => Proxy<TestCyclicPlugin>(71).Attempts.Length == 1 && Proxy<TestCyclicPlugin>(72).Attempts.Length == 1, 5);

        // Operation writes "Operation attempt" at Debug level, so it may appear only in the DEBUG
        // plugin's log.
        Assert.Contains("Operation attempt", ReadLog("braratro-testcyclicplugin-71.log"));
        Assert.DoesNotContain("Operation attempt", ReadLog("braratro-testcyclicplugin-72.log"));
        // The server's INFO threshold must keep the first message and drop the second.
        Assert.Contains("loaded into AppDomain", ServerLog());
        Assert.DoesNotContain("Try to create AppDomainWrapper", ServerLog());
      });
    }
  }
}
