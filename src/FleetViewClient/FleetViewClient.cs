/*
 * Starts a Windows Forms client whose services are built as static fields when the type is first
 * used, all sharing one configuration and one DCOM wrapper over the configured servers. Main sets
 * up exception logging, ends other running copies of the same executable, subscribes to connection
 * changes, initializes the wrapper, starts the background services and then runs the main form.
 * Connection changes update the shared configuration flag and the notification icon.
 */
using FleetViewClient.Forms;
using FleetViewClient.Services;
using IOServerConnection;
using IOServerConnection.Services;
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.ExceptionServices;

[assembly: XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]

namespace FMSCLient
{
    public class FleetViewClient
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static ConfigService config = new ConfigService();
        static WindowNotifyService windowNotifyService = new WindowNotifyService();
        /// <summary>
        /// Static initializers run in declaration order, so config must be declared above this line
        /// and servers above wrapper; moving a field above one it depends on would hand a null to
        /// its constructor.
        /// </summary>
        static DcomConnectionInfo[] servers = config.GetServiceInfo();
        static DBService channelConfig = new DBService(config);
        private static IIOServerDcomWrapper wrapper = new IOServerDcomWrapper(servers);
        static ChannelDataController channels = new ChannelDataController(wrapper);
        static BindingFactory factory = new BindingFactory(channels);
        private static DatabaseService database = new DatabaseService(config);
        private static LoggingService logger = new LoggingService(config, database, factory);
        static AlarmService alarm = new AlarmService(wrapper, database, config, channelConfig);
        static SendingDataService httpsender = new SendingDataService(database, config, windowNotifyService);
        static SendInitDataService initService = new SendInitDataService(database, config, windowNotifyService);
        static AutoUpdateService autoUpdateService = new AutoUpdateService(windowNotifyService);

        
        [STAThread]
        public static void Main()
        {
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            
            // First-chance exceptions are logged when they are thrown, even if they are caught
            // later, as the Win32Exception in the loop below is.
            AppDomain.CurrentDomain.FirstChanceException += (object source, FirstChanceExceptionEventArgs eventArgs) =>
            {
                log.Error(eventArgs.Exception.ToString());
            };

            // Drops the last four characters of the friendly name, so "Client.exe" becomes
            // "Client", the form GetProcessesByName matches.
            var pname = Process.GetProcessesByName(AppDomain.CurrentDomain.FriendlyName.Remove(AppDomain.CurrentDomain.FriendlyName.Length - 4));
            if (pname.Length > 1)
            {
                foreach (var pr in pname)
                {
                    try
                    {
                        // Comparing full executable paths limits the kill to copies of this same
                        // file; reading another process's MainModule can throw Win32Exception,
                        // which is swallowed so the loop goes on to the next process.
                        if (pr.Id != Process.GetCurrentProcess().Id &&
                            pr.MainModule.FileName == Process.GetCurrentProcess().MainModule.FileName)
                            pr.Kill();
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }
                }
            }

            // The handler is attached before Initialize, so any change raised while initializing
            // is handled.
            wrapper.ServerConnectionChanged += Wrapper_ServerConnectionChanged;
            wrapper.Initialize();

            initService.Start();
            logger.Start();
            httpsender.Start();
            channels.Start();
            alarm.Start();

            // Application.Run blocks on the message loop until the main form closes.
            Application.Run(new MainForm(windowNotifyService));
        }

        static void Wrapper_ServerConnectionChanged(object sender, ServerConnectionChangedEventArgs e)
        {
            if (e.IsMainServerConnected)
            {
                config.IsConnected = true;

                log.Info("Successfully connected to IOserver.");
            }
            else
            {
                log.Info("No connection to IOserver.");
                
                config.IsConnected = false;
                // The message names the PcName of the first entry the configuration returns.
                windowNotifyService.ChangeRedIcon("No connection to IOserver at " + config.GetServiceInfo()[0].PcName, false);
            }
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {

        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {

        }

        
    }
}
