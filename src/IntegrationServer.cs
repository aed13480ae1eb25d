/*
 * Hosts the plugin system. The type constructor configures file logging once, and the instance
 * constructor creates the PluginsManager and logs a start banner with the assembly version.
 * StartUp initializes and starts all plugins, and ShutDown stops them. As a MarshalByRefObject,
 * the server can be used from another application domain through a proxy.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net.Appender;
using Brarovo.Framework.Common;

namespace Brarovo.Integration
{
    public class IntegrationServer : MarshalByRefObject, IIntegrationServer
    {
        public const string LOG_FILE_NAME = "braratro-integration-server.log";

        private static readonly LogWrapper logWrapper = new LogWrapper(typeof (IntegrationServer));

        private readonly PluginsManager pluginsManager;

        static IntegrationServer()
        {
            // The log file goes in a Logs folder under the application base directory. The minimal
            // lock holds the file only while each entry is written.
            LogFactory.Instance.Configure( AppDomain.CurrentDomain.BaseDirectory + "Logs\\" + LOG_FILE_NAME,
                "[%date{yyyy-MM-dd HH:mm:ss,fff}] %5p [%2t] [%type{1}:%M] - %m%n",
                new FileAppender.MinimalLock(), true, true, 90);
        }

        public IntegrationServer()
        {
            pluginsManager = new PluginsManager(this);
            
            logWrapper.Log.Info("============================================================");
            logWrapper.Log.InfoFormat("{0} ver.{1} started at {2}", GetType(), 
                AssemblyHelper.GetAssemblyVersion(Assembly.GetExecutingAssembly()), DateTime.Now);
        }

        public string Name
        {
            // For example, in process 1234 this gives "IntegrationServer [1234]". GetType reports
            // a subclass by its own name.
            get { return GetType().Name + " [" + Process.GetCurrentProcess().Id + "]"; }
        }

        public void StartUp()
        {
            logWrapper.Log.Debug("Start all plugins");
            pluginsManager.InitAll();
            logWrapper.Log.Debug("All plugins started");
        }

        public void ShutDown()
        {
            logWrapper.Log.DebugFormat("Shut down started");
            pluginsManager.CloseAll();
            logWrapper.Log.InfoFormat("{0} shut down finished", GetType());
            logWrapper.Log.Info("============================================================");
        }

    }
}
