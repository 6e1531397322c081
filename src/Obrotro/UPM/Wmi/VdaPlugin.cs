/*
 * Runs a plugin that links broker commands and session events to two providers. The constructor
 * hooks an app-domain handler that logs unhandled exceptions and initialises COM. StartPlugin
 * creates the metrics and admin providers, then subscribes to broker messages and to four session
 * notifications. StopPlugin removes those subscriptions and disposes both providers. Broker
 * commands are dispatched by name to admin reset operations, and each session notification passes
 * its session key to a metrics provider call.
 */
using System;

using static Obrotro.UPM.Wmi.Cdf;
using Obrotro.Cds.CommandQueueInterface;

namespace Obrotro.UPM.Wmi
{
    public class VdaPlugin
    {
        /// <summary>
        /// Null until StartPlugin runs; all session handlers use it.
        /// </summary>
        private MetricsProvider metricsProvider;
        /// <summary>
        /// Null until StartPlugin runs; used only for broker commands.
        /// </summary>
        private AdminProvider adminProvider;

        public VdaPlugin()
        {
            // Make sure we capture any unhandled exceptions in this plugin
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            Trace.TraceEntryExit("UPM WMI Plugin being created");

            Com.Initialise();
            Trace.TraceMsg("UPM WMI COM initialised");
        }

        public void StartPlugin()
        {
            Trace.TraceEntryExit("UPM WMI plugin being started");

            // Both providers are created before any handler is registered, so a notification that
            // arrives straight after registration finds them set.
            metricsProvider = new MetricsProvider();
            Trace.TraceMsg("UPM WMI plugin created MetricsProvider");

            adminProvider = new AdminProvider();
            Trace.TraceEntryExit("UPM WMI plugin created AdminProvider");

            CommandQueue.RegisterMessageFromBrokerEventHandler(MessageReceivedFromBroker);
            SessionNotifications.RegisterPrepareSessionEventHandler(SessionBeingPrepared);
            SessionNotifications.RegisterLogonEventHandler(LoggedOn);
            SessionNotifications.RegisterPreLogoffEventHandler(PreLogoff);
            SessionNotifications.RegisterTerminateEventHandler(SessionTerminated);

            Trace.TraceEntryExit("UPM WMI plugin started");
        }

        public void StopPlugin()
        {
            Trace.TraceEntryExit("UPM WMI plugin being stopped");

            // Unsubscribing comes before disposal, the reverse of the start order.
            CommandQueue.DeRegisterMessageFromBrokerEventHandler(MessageReceivedFromBroker);
            SessionNotifications.DeRegisterPrepareSessionEventHandler(SessionBeingPrepared);
            SessionNotifications.DeRegisterLogonEventHandler(LoggedOn);
            SessionNotifications.DeRegisterPreLogoffEventHandler(PreLogoff);
            SessionNotifications.DeRegisterTerminateEventHandler(SessionTerminated);

            // Assumes StartPlugin has run; otherwise both fields are still null.
            metricsProvider.Dispose();
            adminProvider.Dispose();

            Trace.TraceEntryExit("UPM WMI plugin stopped");
        }

        private void MessageReceivedFromBroker(PluginCommandQueueMessage msg)
        {
            Trace.TraceEntryExit("UPM plugin MessageReceivedFromBroker message {0} payload {1}", msg.CommandName, msg.PayLoad);
            // Lower-casing makes the match case-insensitive, so "ResetUpmProfile" selects the
            // first case. The payload is passed through unchanged.
            switch (msg.CommandName.ToLower())
            {
                case "resetupmprofile":
                    adminProvider.ResetUpmProfile(msg.PayLoad);
                    break;
                case "resetroamingprofile":
                    adminProvider.ResetRoamingProfile(msg.PayLoad);
                    break;
                default:
                    // An unknown command is only traced; no error is raised to the broker.
                    Trace.TraceMsg("Unknown command {0}", msg.CommandName);
                    break;
            }
            Trace.TraceEntryExit("UPM plugin MessageReceivedFromBroker exit");
        }

        private void SessionBeingPrepared(PluginPrepareSessionEventNotification notification)
        {
            Trace.TraceEntryExit("UPM WMI plugin received preparation notification for session {0}", notification.SessionKey);
            metricsProvider.PrepareSession(notification.SessionKey);
        }

        private void LoggedOn(PluginSessionEventNotification notification)
        {
            Trace.TraceEntryExit("UPM WMI plugin received logon notification for session {0}", notification.SessionKey);
            metricsProvider.Logon(notification.SessionKey);
        }

        private void PreLogoff(PluginSessionEventNotification notification)
        {
            Trace.TraceEntryExit("UPM WMI plugin received pre-logoff notification for session {0}", notification.SessionKey);
            metricsProvider.LogoffStarted(notification.SessionKey);
        }

        private void SessionTerminated(PluginTerminateEventNotification notification)
        {
            Trace.TraceEntryExit("UPM WMI plugin received logoff notification for session {0}", notification.SessionKey);
            // Session termination is reported to the metrics provider as logoff completion, the
            // step after LogoffStarted from PreLogoff.
            metricsProvider.LogoffComplete(notification.SessionKey);
        }

        /// <summary>
        /// Subscribed on the whole current app domain, so it sees unhandled exceptions from any
        /// code in it. It only logs the exception object.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Trace.TraceMsg("Unhandled exception in UPM WMI plugin app domain:\n{0}", args.ExceptionObject);
        }
    }
}
