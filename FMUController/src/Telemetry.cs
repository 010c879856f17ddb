/*
 * Sends usage events to Application Insights through one shared instance. Whether telemetry is on
 * is read once, when the instance is first used. If it is off, no client is created and every
 * event is dropped.
 */
using FMUDataModel;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;

namespace FMUController
{
    /// <summary>
    /// Usage events sent to Application Insights, only when the Telemetry setting allows it.
    /// </summary>
    public sealed class Telemetry
    {
        /// <summary>
        /// Lazy builds the instance on first access, and only once even if several threads ask at
        /// the same time.
        /// </summary>
        private static readonly Lazy<Telemetry> _instance = new Lazy<Telemetry>(() => new Telemetry());
        private readonly TelemetryClient _client;

        public static Telemetry Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// A later change to the setting has no effect until the process restarts.
        /// </summary>
        private Telemetry()
        {
            IAppSettings appSettings = new AppSettings(new ConfigParser());
            if (appSettings.IsTelemetryEnabled)
            {
                TelemetryConfiguration configuration = new TelemetryConfiguration();
                configuration.InstrumentationKey = appSettings.TelemetryKey;
                _client = new TelemetryClient(configuration);
            }
        }

        public void TrackRunEvent()
        {
            Track("Run", new Dictionary<string, string>());
        }

        public void TrackInstallEvent(bool bSuccess, string strModel, string strApplication, string strVersion)
        {
            Track("Install", new Dictionary<string, string>
            {
                { "Success", bSuccess.ToString() },
                { "Model", strModel ?? "" },
                { "Application", strApplication },
                { "Version", strVersion }
            });
        }

        private void Track(string strEvent, IDictionary<string, string> properties)
        {
            if (_client == null)
            {
                return;
            }
            try
            {
                _client.TrackEvent(strEvent, properties);
                // Flushing after each event pushes it out at once, before the process can exit
                // with it still buffered.
                _client.Flush();
            }
            catch (Exception ex)
            {
                // A telemetry failure is logged and never reaches the caller.
                Logger.Log(ex);
            }
        }
    }
}
