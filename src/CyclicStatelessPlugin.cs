/*
 * Runs an abstract Operation on the plugin's worker thread according to its
 * CyclicOperationSettings. About once a second the loop checks whether a schedule tick has come
 * since the last run, runs the operation with retries and records the time. A stop request sets an
 * event that cuts the wait short, and OnStart and OnStop bracket the loop on the same thread.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Brarovo.Integration
{
  public abstract class CyclicStatelessPlugin : RunnablePlugin
  {
    private const int MainLoopTimeout = 1000;

    private const int DefaultOperationRetryCount = 1;
    private const int DefaultOperationRetryDelay = 0;
    // in msec
    private const int DefaultOperationTimeout = 10 * 60 * 1000;
    private const int ClearTimeZone = 10000;

    /// <summary>
    /// With MinValue the first run comes once the current time is at least one interval past
    /// StartTime: with a StartTime of 10:00 and a 15-minute interval, at 10:15.
    /// </summary>
    private DateTime lastExecution = DateTime.MinValue;
    private readonly AutoResetEvent stoppingEvent = new AutoResetEvent(false);

    private CyclicStatelessPluginSettings CyclicPluginSettings
    {
      get { return Settings as CyclicStatelessPluginSettings; }
    }

    internal AutoResetEvent StoppingEvent
    {
      get { return stoppingEvent; }
    }

    protected override void InternalOnStateChanged()
    {
      if (State == PluginState.StopRequested)
        stoppingEvent.Set();
    }

    protected override void ThreadEntry()
    {
      OnStart();
      while (State == PluginState.Running)
      {
        var opTime = DateTime.Now;
        if (CheckTime(opTime))
        {
          DoOperation();
          lastExecution = opTime;
        }
        // Returns after one second, or at once when a stop request has set the event; the loop
        // condition then sees the new state.
        StoppingEvent.WaitOne(MainLoopTimeout, false);
      }
      OnStop();
    }

    private bool CheckTime(DateTime opTime)
    {
      // Without settings or an operation element the operation never runs, which also keeps
      // DoOperation from reading a null OperationSettings.
      if (CyclicPluginSettings == null || CyclicPluginSettings.OperationSettings == null)
        return false;
      var cyclicOperation = new CyclicOperation(CyclicPluginSettings.OperationSettings);
      return cyclicOperation.NeedProcess(opTime, lastExecution);
    }

    private void DoOperation()
    {
      var attemptCount = DefaultOperationRetryCount;
      var delayOnAttempt = DefaultOperationRetryDelay;
      long operationTimeout = DefaultOperationTimeout;
      if (CyclicPluginSettings != null)
      {
        attemptCount = CyclicPluginSettings.OperationSettings.AttemptCount ?? DefaultOperationRetryCount;
        delayOnAttempt = CyclicPluginSettings.OperationSettings.AttemptDelayInMs ?? DefaultOperationRetryDelay;
        // The time budget is the interval in milliseconds: 15 minutes gives 900000 ms, and retries
        // stop once 890000 ms of operation time have been spent, because ClearTimeZone keeps back
        // 10000 ms.
        operationTimeout = (long) CyclicPluginSettings.OperationSettings.IntervalInMin * 60 * MainLoopTimeout;
      }
      var currentAttempt = 0;
      long operationTime = 0;
      var timer = new Stopwatch();
      // At least one attempt is made even if the count is zero or negative.
      while (currentAttempt < Math.Max(attemptCount, 1))
      {
        timer.Reset();
        timer.Start();
        currentAttempt++;
        bool operationIsSuccessful;
        try
        {
          Operation();
          operationIsSuccessful = true;
        }
        catch (ThreadAbortException)
        {
          throw;
        }
        catch (Exception ex)
        {
          logWrapper.Log.Error("Exception on operation: " + ex);
          operationIsSuccessful = false;
        }
        timer.Stop();
        operationTime += timer.ElapsedMilliseconds;
        if (operationIsSuccessful || operationTime >= operationTimeout - ClearTimeZone)
        {
          break;
        }
        GC.GetTotalMemory(true);
        Thread.Sleep(delayOnAttempt);
      }
    }

    public abstract void Operation();

    public virtual void OnStart()
    {
    }

    public virtual void OnStop()
    {
    }
  }
}
