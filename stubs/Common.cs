// Stands in for the maker's Brarovo framework (Brarovo.Framework.Common): logging over log4net,
// the framework's exception, the XML storage contract and the AppDomain helper that src/ calls.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Brarovo.Framework.Common
{
  public class LogWrapper
  {
    public LogWrapper(Type type)
    {
      Log = LogManager.GetLogger(type);
    }

    public ILog Log { get; private set; }
  }

  /// <summary>
  /// One instance per AppDomain; each domain has its own log4net repository.
  /// </summary>
  public sealed class LogFactory
  {
    public static readonly LogFactory Instance = new LogFactory();

    public void Configure(string fileName, string pattern, FileAppender.LockingModelBase lockingModel,
                          bool appendToFile, bool immediateFlush, int maxSizeRollBackups)
    {
      var layout = new PatternLayout(pattern);
      var appender = new RollingFileAppender
      {
        File = fileName,
        Layout = layout,
        LockingModel = lockingModel,
        AppendToFile = appendToFile,
        ImmediateFlush = immediateFlush,
        MaxSizeRollBackups = maxSizeRollBackups
      };
      appender.ActivateOptions();
      var hierarchy = (Hierarchy)LogManager.GetRepository();
      hierarchy.Root.RemoveAllAppenders();
      hierarchy.Root.AddAppender(appender);
      hierarchy.Root.Level = Level.All;
      hierarchy.Configured = true;
    }

    public void SetLogThreshold(string levelName)
    {
      var repository = LogManager.GetRepository();
      repository.Threshold = repository.LevelMap[levelName];
    }
  }

  [Serializable]
  public class BrarovoException : Exception
  {
    public BrarovoException(string message) : base(message)
    {
    }

    protected BrarovoException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }

  public interface IXmlStored
  {
    void Load(XmlNode settingsNode);
    void Save(XmlNode settingsNode);
  }

  public static class AssemblyHelper
  {
    public static string GetAssemblyVersion(Assembly assembly)
    {
      return assembly.GetName().Version.ToString();
    }

    /// <summary>
    /// Creates a domain based in this domain's base folder and an instance of typeName from the
    /// assembly file there; the domain is handed out so the caller can unload it.
    /// </summary>
    public static T CreateAppDomainAndGetInstanceFrom<T>(string assemblyName, string typeName, object[] constructorArgs, out AppDomain domain)
    {
      string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
      domain = AppDomain.CreateDomain(typeName, null, new AppDomainSetup { ApplicationBase = baseDirectory });
      return (T)domain.CreateInstanceFromAndUnwrap(Path.Combine(baseDirectory, assemblyName), typeName, false,
                                                   BindingFlags.Default, null, constructorArgs, null, null);
    }
  }
}
