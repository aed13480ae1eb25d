/*
 * Schedule settings for a recurring operation, read from and written to the attributes of one XML
 * element: a start time, an interval in minutes, and an optional retry delay and retry count. The
 * DisplayName and Description attributes label each property where it is shown for editing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration
{
  [Serializable]
  [DebuggerStepThrough]
  public sealed class CyclicOperationSettings : IXmlStored
  {
    private const string CyclicOperationStartTime = "startTime";
    private const string CyclicOperationInterval = "intervalInMin";
    private const string CyclicOperationAttemptDelay = "attemptDelayInMs";
    private const string CyclicOperationAttemptCount = "attemptCount";
    /// <summary>
    /// Used only when saving; Load uses culture-dependent TryParse, so the saved format is ISO 8601,
    /// which parses under any server culture.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

    [DisplayName("Начало операции")]
    [Description("Время стартовой операции")]
    public DateTime StartTime { get; set; }
    [DisplayName("Интервал (мин)")]
    [Description("Интервал в минутах между соседними операциями")]
    public int IntervalInMin { get; set; }
    [DisplayName("Задержка (мс)")]
    [Description("Задержка в миллисекундах между попытками повторить операцию в случае возникновения ошибки")]
    public int? AttemptDelayInMs { get; set; }
    [DisplayName("Количество попыток")]
    [Description("Количество попыток выполнить операцию в случае возникновения ошибок")]
    public int? AttemptCount { get; set; }

    public void Load(XmlNode settingsNode)
    {
      string startTimeValue = XmlHelper.GetAttrValue(settingsNode, CyclicOperationStartTime, string.Empty);
      DateTime startTime;
      // With the empty default for a missing attribute, TryParse fails, so Load throws unless
      // startTime is present and parsable.
      if (!DateTime.TryParse(startTimeValue, out startTime))
        throw new BrarovoException(String.Format("Unsupported value for node '{0}: {1}'", CyclicOperationStartTime, startTimeValue));
      StartTime = startTime;
      // A missing interval gives 0, which CyclicOperation treats as no repetition:
      // CalcNearLowBoundTime then returns StartTime unchanged.
      IntervalInMin = XmlHelper.GetAttrValue(settingsNode, CyclicOperationInterval, 0);
      // The optional values stay null when their attribute is absent, so Save writes them back
      // only when they have a value, and callers fall back to their own defaults.
      AttemptDelayInMs = XmlHelper.CheckAttr(settingsNode, CyclicOperationAttemptDelay) ? XmlHelper.GetAttrValue(settingsNode, CyclicOperationAttemptDelay, 0) : (int?)null;
      AttemptCount = XmlHelper.CheckAttr(settingsNode, CyclicOperationAttemptCount) ? XmlHelper.GetAttrValue(settingsNode, CyclicOperationAttemptCount, 0) : (int?)null;
    }

    public void Save(XmlNode settingsNode)
    {
      XmlHelper.SetAttribute(settingsNode, CyclicOperationStartTime, StartTime.ToString(DateTimeFormat));
      XmlHelper.SetAttribute(settingsNode, CyclicOperationInterval, IntervalInMin.ToString());
      if (AttemptDelayInMs.HasValue)
        XmlHelper.SetAttribute(settingsNode, CyclicOperationAttemptDelay, AttemptDelayInMs.Value.ToString());
      if (AttemptCount.HasValue)
        XmlHelper.SetAttribute(settingsNode, CyclicOperationAttemptCount, AttemptCount.Value.ToString());
    }
  }
}
