/*
 * Unit tests of the schedule arithmetic, settings parsing, URL mapping and command lookup.
 * Schedule is a 15-minute cycle from 10:00, and At builds times on that same day so the tick
 * checks read as clock times. Most tests run in the test domain itself. The server-settings test
 * writes the shared settings file, so it runs inside a server domain made by ServerTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Brarovo.Framework.Common;
using Brarovo.Integration.Examples;
using Xunit;

namespace Brarovo.Integration.Tests
{
  public class RulesTests
  {
    private static readonly CyclicOperation Schedule = new CyclicOperation(
      new CyclicOperationSettings { StartTime = new DateTime(2026, 3, 4, 10, 0, 0), IntervalInMin = 15 });

    private static DateTime At(int hour, int minute)
    {
      return new DateTime(2026, 3, 4, hour, minute, 0);
    }

    [Fact]
    public void CyclicOperationFindsTicksOfItsSchedule()
    {
      // 10:37 falls between the ticks 10:30 and 10:45, so the lower bound is 10:30. A time before
      // the start, such as 9:00, gets the start time itself.
      Assert.Equal(At(10, 30), Schedule.CalcNearLowBoundTime(At(10, 37)));
      Assert.Equal(At(10, 0), Schedule.CalcNearLowBoundTime(At(9, 0)));
      // After 10:37 the next tick is 10:45, while a time exactly on a tick (10:30) is its own next
      // tick.
      Assert.Equal(At(10, 45), Schedule.CalcNextTime(At(10, 37)));
      Assert.Equal(At(10, 30), Schedule.CalcNextTime(At(10, 30)));

      // With no IntervalInMin the call must still return, falling back to the start time. Running
      // it on a task with a five-second wait makes a hang fail the test instead of blocking it.
      var noInterval = new CyclicOperation(new CyclicOperationSettings { StartTime = At(10, 0) });
      var tick = Task.Run(() => noInterval.CalcNearLowBoundTime(At(10, 37)));
      Assert.True(tick.Wait(5000));
      Assert.Equal(At(10, 0), tick.Result);
    }

    [Fact]
    public void CyclicOperationNeedsProcessOnceAWholeIntervalPassedSinceTheTickOfTheLastRun()
    {
      // A last run at 10:31 belongs to the 10:30 tick, so the next run is due only at 10:45, one
      // whole interval later; 10:44 is not due.
      Assert.False(Schedule.NeedProcess(At(10, 44), At(10, 31)));
      Assert.True(Schedule.NeedProcess(At(10, 45), At(10, 31)));
      // With no earlier run (MinValue) the first due time is 10:15, one interval after the 10:00
      // start, so 10:14 is not due.
      Assert.True(Schedule.NeedProcess(At(10, 15), DateTime.MinValue));
      Assert.False(Schedule.NeedProcess(At(10, 14), DateTime.MinValue));
    }

    [Fact]
    public void PluginSettingsRoundTripKeepsWhatTheyDoNotSave()
    {
      var settings = new TestPluginSettings();
      // The foreign other element and the missing attemptDelayInMs check two things: saving keeps
      // nodes it does not know as loaded, and it writes no value that was never set.
      settings.Load("<settings><operationSettings startTime='2026-03-14T10:00:00' intervalInMin='15' attemptCount='3'/><other keep='1'/></settings>");
      // The interval is changed after loading, so the reloaded 20 can only have come from the
      // object, not from the loaded text.
      settings.OperationSettings.IntervalInMin = 20;

      var saved = settings.GetSettingsAsString();
      var reloaded = new TestPluginSettings();
      reloaded.Load(saved);

      Assert.Contains("<other keep=\"1\" />", saved);
      Assert.DoesNotContain("attemptDelayInMs", saved);
      Assert.Equal(new DateTime(2026, 3, 14, 10, 0, 0), reloaded.OperationSettings.StartTime);
      Assert.Equal(20, reloaded.OperationSettings.IntervalInMin);
      Assert.Equal(3, reloaded.OperationSettings.AttemptCount);
      Assert.Null(reloaded.OperationSettings.AttemptDelayInMs);
    }

    [Fact]
    public void CyclicOperationSettingsRefuseAStartTimeThatDoesNotParse()
    {
      Assert.Throws<BrarovoException>(() => new TestPluginSettings().Load("<settings><operationSettings startTime='soon'/></settings>"));
    }

    [Fact]
    public void CommandProcessorSettingsGiveOneUrlPerMapping()
    {
      var settings = new BaseCommandProcessorSettings();
      settings.Load("<settings><urlsMapping><mapping url='http:\\\\localhost:1\\a\\'/><mapping url='http://localhost:2/'/></urlsMapping></settings>");

      Assert.Equal(new[] { "http://localhost:1/a/", "http://localhost:2/" }, settings.GetListenerUrls());
    }

    [Fact]
    public void ServerSettingsGiveIdsAboveTheLargestAndKeepDisabledPlugins()
    {
      ServerTests.InServerDomain(() =>
      {
        // Plugin 3 is numbered and the next two have no pluginID, so they get 4 and 5, above the
        // largest id. The disabled entry stays in the list with Enabled false.
        ServerTests.WriteSettings("", ServerTests.Plugin(3, typeof(TestCyclicPlugin), ""),
                                  "<plugin enabled='false'/>", "<plugin logThreshold='INFO'/>");
        var settings = new ServerSettings();
        settings.Load();

        Assert.Equal(new[] { 3, 4, 5 }, settings.Select(p => p.PluginID));
        Assert.Equal(new[] { true, false, true }, settings.Select(p => p.Enabled));
        // An entry without a logThreshold attribute gets DEBUG.
        Assert.Equal("DEBUG", settings[0].LogThreshold);
        Assert.Equal("INFO", settings[2].LogThreshold);

        // Once the file is gone, Load must fail with BrarovoException rather than keep the list it
        // already holds.
        File.Delete(ServerTests.SettingsFile);
        Assert.Throws<BrarovoException>(() => settings.Load());
      });
    }

    [Fact]
    public void CommandFactoryIgnoresCaseReplacesAndRefuses()
    {
      var factory = new BaseCommandFactory();
      // A type that is not a command is refused when it is registered.
      Assert.Throws<BrarovoException>(() => factory.RegisterCommand("Bad", typeof(string)));
      factory.RegisterCommand("Sum", typeof(SumCommand));
      // Names match without regard to case, so 'sum' replaces the Sum registration with
      // EchoCommand.
      factory.RegisterCommand("sum", typeof(EchoCommand));

      // CreateCommand needs a real HttpListenerContext. The request is started first, because
      // GetContext blocks until that request arrives.
      using (var listener = new HttpListener())
      {
        listener.Prefixes.Add("http://localhost:18087/");
        listener.Start();
        var request = new HttpClient().GetAsync("http://localhost:18087/SUM?a=1");
        var context = listener.GetContext();

        Assert.IsType<EchoCommand>(factory.CreateCommand("SUM", context));
        // Echo was never registered here, so no command is created for it.
        Assert.Null(factory.CreateCommand("Echo", context));
        // Closing the response lets the pending client request finish before the listener is
        // disposed.
        context.Response.Close();
        request.Wait();
      }
    }
  }
}
