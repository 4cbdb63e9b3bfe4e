/*
 * Runs a Windows service that opens a named pipe server, restricted by an access list, on start
 * and on each session change, and stops it when the service stops. The constructor switches
 * logging on or off once, based on an app setting. PreStart and PreStop share the pipeServer field
 * and the bRunning flag, which MonitorPipe polls.
 */
using log4net;
using System;
using System.ServiceProcess;
using System.Diagnostics;
using VelvaBex.Pipes;
using System.Security.Principal;
using System.IO.Pipes;
using System.Security;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace VelvaBex
{
    public class ObroMexServiceHost : ServiceBase
    {
        private log4net.ILog log;
        private ObroMexPipeServer<string> pipeServer;
        private bool bRunning;
        private System.ComponentModel.IContainer components;

        public ObroMexServiceHost()
        {
            // Any value other than exactly "DEBUG", including a missing DEBUGMODE setting, turns
            // logging off.
            if (AppCompilationConfiguration.LogMode == "DEBUG")
            {
                Logging.Configure(log4net.Core.Level.Debug);
            }
            else
            {
                Logging.Configure(log4net.Core.Level.Off);
            }
            log = log4net.LogManager.GetLogger(typeof(ObroMexServiceHost));

            InitializeComponent();
        }

        public static class AppCompilationConfiguration
        {
            public static string LogMode
            {
                get
                {
                    return ConfigurationManager.AppSettings["DEBUGMODE"];
                }
            }
        }

        protected override void OnStart(string[] args)
        {
            log.Info("Starting ObroMex Network service...");

            try
            {
                PreStart();
                log.Info("ObroMex Network service started.");

            }
            catch (Exception ex)
            {
                log.Error(ex.Message);

                // Rethrowing makes the service fail to start, rather than keep running without a
                // pipe.
                throw ex;
            }

            base.OnStart(args);
        }

        /// <summary>
        /// Every session change builds and starts a new pipe server and overwrites pipeServer without
        /// stopping the previous one.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);

            PreStart();
        }

        protected override void OnStop()
        {
            PreStop();

            base.OnStop();
        }

        public void PreStart()
        {
            bRunning = true;

            // The access list grants SYSTEM read/write, and Network Service and Administrators
            // full control. The installer runs this service as Network Service, so the service
            // keeps full control of its own pipe.
            PipeSecurity pipeSecurity = new PipeSecurity();

            var sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); //"NT AUTHORITY\SYSTEM"
            var sidNetworkSvc = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null); //"NT AUTHORITY\NETWORK SERVICE"
            var sidAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null); //Builtin\Administrators

            pipeSecurity.AddAccessRule(new PipeAccessRule(sidSystem, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(sidNetworkSvc, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(sidAdmins, PipeAccessRights.FullControl, AccessControlType.Allow));

            // The pipe name matches the service name "VelvaBex".
            pipeServer = new ObroMexPipeServer<string>("VelvaBex", pipeSecurity);
            pipeServer.Start();
        }

        /// <summary>
        /// Clears the flag that MonitorPipe polls and stops the pipe server.
        /// </summary>
        public void PreStop()
        {
            bRunning = false;
            pipeServer.Stop();
        }

        public void MonitorPipe()
        {
            while (bRunning)
            {
                // Polls every 1.2 seconds, so the loop can take up to that long to return after
                // PreStop.
                System.Threading.Thread.Sleep(1200);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name set here must match the one ObromexServiceInstaller registers and
        /// starts.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "VelvaBex";
        }
    }
}
