using System;

namespace Brarovo.Integration
{
  public sealed class CyclicOperation
  {
    readonly CyclicOperationSettings settings;

    public CyclicOperationSettings Settings
    {
      get { return settings; }
    }

    public CyclicOperation(CyclicOperationSettings settings)
    {
      this.settings = settings;
    }

    public DateTime CalcNextTime(DateTime timePoint)
    {
      var nextTime = CalcNearLowBoundTime(timePoint);
      if (nextTime < timePoint)
        nextTime = nextTime.AddMinutes(settings.IntervalInMin);
      return nextTime;
    }

    /// <summary>
    /// Returns the schedule tick at or just below timePoint, or StartTime if it is still ahead.
    /// With StartTime 10:00 and a 15-minute interval, 10:37 gives 10:30. An interval of zero or
    /// less gives StartTime.
    /// </summary>
    public DateTime CalcNearLowBoundTime(DateTime timePoint)
    {
      if (settings.StartTime >= timePoint)
        return settings.StartTime;

      var nextTime = settings.StartTime;
      var intervalInMin = settings.IntervalInMin;
      while (true)
      {
        if (intervalInMin <= 0 || (Math.Abs((int) timePoint.Subtract(nextTime).TotalMinutes) < intervalInMin) || (nextTime >= timePoint))
          break;
        nextTime = nextTime.AddMinutes(intervalInMin);
      }
      return nextTime;
    }

    /// <summary>
    /// True once at least one whole interval has passed since the tick below lastTime; minutes are
    /// truncated to int.
    /// </summary>
    public bool NeedProcess(DateTime timePoint, DateTime lastTime)
    {
      var nextTime = CalcNearLowBoundTime(lastTime);
      return (int) timePoint.Subtract(nextTime).TotalMinutes >= settings.IntervalInMin;
    }
  }
}
