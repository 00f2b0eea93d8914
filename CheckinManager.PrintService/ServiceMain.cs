/*
 * Runs as a Windows service that, on start, hosts an OWIN Web API server at the BaseUri setting
 * and starts two timers that call RemotePrintingManager, one for status updates and one for queue
 * polls. The server answers in JSON only, routes by controller and action, and applies the
 * configured origins through CorsPolicyProvider and WildcardCorsEngine. Each timer callback keeps
 * its own flag and skips a tick while its previous run is still going. OnStop disposes the host
 * and both timers and nulls them, so a later OnStart builds fresh ones.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.ComponentModel;
using Microsoft.Owin.Hosting;
using Owin;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Cors;

namespace CheckinManager.PrintService
{
    public class ServiceMain : ServiceBase
    {
        public const string PrintServiceName = "NorriTia Checkin Print Service";

        private IDisposable _host;

        #region Instance Variables
        private Timer UpdateStatusTimer;
        private Timer PollQueueTimer;
        /// <summary>
        /// Each flag stays set for the whole callback, so an overlapping timer tick returns at once
        /// instead of running a second copy alongside it.
        /// </summary>
        private bool UpdateTimerRunning;
        private bool PollTimerRunning;

        private BackgroundWorker QueueWorker;

        #endregion

        public ServiceMain()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Limits connections made through ServicePointManager to TLS 1.1 and 1.2 for the whole
            // process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Start OWIN host
            if (_host == null)
            {
                // Started only while no host exists, so a repeated OnStart keeps the server that
                // is already running.
                _host = WebApp.Start(Properties.Settings.Default.BaseUri, app =>
                {
                    // The configuration lives as long as the host, whose Web API server disposes it
                    // when the host is disposed.
                    HttpConfiguration config = new HttpConfiguration();

                    // Remove XML formatter as a supported media type
                    config.Formatters.Remove(config.Formatters.XmlFormatter);

                    // Configure Web API Routes:                        
                    config.Routes.MapHttpRoute("Default", "{controller}/{action}");

                    config.EnableCors(new CorsPolicyProvider());
                    config.SetCorsEngine(new WildcardCorsEngine());

                    app.UseWebApi(config);
                });
            }

            // 1 minute
            UpdateStatusTimer = new Timer(OnUpdateStatusTimer, null, 0, 60000);
            // 2 seconds
            PollQueueTimer = new Timer(OnPollTimer, null, 0, 2000);
        }

        protected override void OnStop()
        {
            if (_host != null)
            {
                _host.Dispose();
                _host = null;
            }

            if (UpdateStatusTimer != null)
            {
                UpdateStatusTimer.Dispose();
                UpdateStatusTimer = null;
            }

            if (PollQueueTimer != null)
            {
                PollQueueTimer.Dispose();
                PollQueueTimer = null;
            }
        }

        private void OnUpdateStatusTimer(object state)
        {
            if (UpdateTimerRunning)
            {
                return;
            }
            try
            {
                UpdateTimerRunning = true;
                RemotePrintingManager.UpdateStatus();
            }
            finally
            {
                UpdateTimerRunning = false;
            }
        }

        private void OnPollTimer(object state)
        {
            if (PollTimerRunning)
            {
                return;
            }
            try
            {
                PollTimerRunning = true;
                // Wait blocks the timer thread until the asynchronous poll finishes, which keeps
                // the flag set for the whole poll; a poll slower than two seconds makes the next
                // ticks return early.
                RemotePrintingManager.PollQueue().Wait();
            }
            finally
            {
                PollTimerRunning = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = PrintServiceName;
        }

        #endregion
    }
}
