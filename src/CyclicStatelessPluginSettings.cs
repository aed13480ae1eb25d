/*
 * Base settings for cyclic plugins that read and write an optional operationSettings child element
 * as CyclicOperationSettings. When the child is missing on Load, OperationSettings keeps its
 * previous value (null for a new instance), and Save then writes nothing for it.
 */
using System;
using System.ComponentModel;
using System.Xml;

using Brarovo.Framework.Common.Crypto.PropertyGrid;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration
{
  [Serializable]
  public abstract class CyclicStatelessPluginSettings : BasePluginSettings
  {
    private const string OperationSettingsNodeName = "operationSettings";

    [DisplayName("Операция")]
    [Description("Параметры операции проверки состояния")]
    [TypeConverter(typeof(ChildObjectConverter))]
    public CyclicOperationSettings OperationSettings { get; private set; }

    public override void Load(XmlNode settingsNode)
    {
      // A bare element name in SelectSingleNode matches only direct children of settingsNode.
      XmlNode operationSettingsNode = settingsNode.SelectSingleNode(OperationSettingsNodeName);
      if (operationSettingsNode != null)
      {
        OperationSettings = new CyclicOperationSettings();
        OperationSettings.Load(operationSettingsNode);
      }
    }

    public override void Save(XmlNode settingsNode)
    {
      base.Save(settingsNode);
      if (OperationSettings != null)
      {
        XmlNode operationSettingsNode = XmlHelper.SetNode(settingsNode, OperationSettingsNodeName);
        OperationSettings.Save(operationSettingsNode);
      }
    }
  }
}
