using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;

using MqCenCore;
using MqCenCore.VIZORServices;
using MqRulesNET;
using MqUtilsNET;

namespace MqMailCheck
{
    public partial class MqMailCheck : System.ServiceProcess.ServiceBase, IMqServiceControl
    {
        static System.Timers.Timer _timer = new System.Timers.Timer();
        static RunningState _runningState = new RunningState();

        // Initialize
        public MqMailCheck()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            this.ServiceName = MqMailCheckService.ServiceName;
            MqEventLog.Source = ServiceName;
        }
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new MqMailCheck() };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);

        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.
        /// </param>
        protected override void OnStart(string[] args)
        {
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                // Initialize a V License Connection...
                MqCenCore.VNLogonInfoFile l = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(l.User, l.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    int interval = 2;
                    try
                    {
                        // Check for timer variable
                        interval = MqUtilsNET.MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.SystemMailCheckTimer));
                    }
                    catch
                    {
                        // Just go with default and default is on
                    }

                    // Check for timer variable
                    if (interval > 0)
                    {
                        const int minutes = 60;
                        const int milliseconds = 1000;

                        _timer = new System.Timers.Timer(interval * minutes * milliseconds);
                        _timer.Elapsed += new ElapsedEventHandler(ExecuteTimer);

                        //
                        // Start Timer
                        //
                        _timer.Start();
                    }
                }
                session.CloseSession();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        private static void ExecuteTimer(object source, ElapsedEventArgs e)
        {
            //
            // Stop Timer
            //
            _timer.Stop();

            //
            // Check Requests
            //
            IncomingMailMonitor monitor = new IncomingMailMonitor();
            _runningState.Running = true;
            monitor.ParentThread = _runningState;
            monitor.Start();


            // Cleanup Memory
            GC.Collect();

            //
            // Restart Timer, unless OnStop came during the check
            // 
            if (_runningState.Running)
                _timer.Start();
        }
        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        /// </summary>
        protected override void OnStop()
        {
            _timer.Stop();
            _runningState.Running = false;
        }

        // Stop the currently running service
        void IMqServiceControl.StopService()
        {
            MqEventLog.LogError("Stopping " + ServiceName + " service because an exception occured.");
            System.ServiceProcess.ServiceController ctlServiceController
                    = new System.ServiceProcess.ServiceController(ServiceName);
            ctlServiceController.Stop();
            ctlServiceController.Dispose();
        }
    }

    class RunningState : IMqServiceThread
    {
        // IMqServiceThread overrides
        public bool Running { set; get; }
    }
}
