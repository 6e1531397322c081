// Stand-in for the virtual-desktop agent's plug-in API (Obrotro.Cds.CommandQueueInterface): the
// plug-in registers its handlers here, and the agent's side (the Deliver methods, which the host
// program calls) hands each broker message or session notification to the handlers registered at
// that moment.
using System;

namespace Obrotro.Cds.CommandQueueInterface
{
    public class PluginCommandQueueMessage
    {
        public string CommandName { get; set; }

        public string PayLoad { get; set; }
    }

    public class PluginPrepareSessionEventNotification
    {
        public Guid SessionKey { get; set; }
    }

    public class PluginSessionEventNotification
    {
        public Guid SessionKey { get; set; }
    }

    public class PluginTerminateEventNotification
    {
        public Guid SessionKey { get; set; }
    }

    public static class CommandQueue
    {
        private static event Action<PluginCommandQueueMessage> messageFromBroker;

        public static void RegisterMessageFromBrokerEventHandler(Action<PluginCommandQueueMessage> handler) => messageFromBroker += handler;

        public static void DeRegisterMessageFromBrokerEventHandler(Action<PluginCommandQueueMessage> handler) => messageFromBroker -= handler;

        public static void DeliverMessageFromBroker(PluginCommandQueueMessage message) => messageFromBroker?.Invoke(message);
    }

    public static class SessionNotifications
    {
        private static event Action<PluginPrepareSessionEventNotification> prepareSession;
        private static event Action<PluginSessionEventNotification> logon;
        private static event Action<PluginSessionEventNotification> preLogoff;
        private static event Action<PluginTerminateEventNotification> terminate;

        public static void RegisterPrepareSessionEventHandler(Action<PluginPrepareSessionEventNotification> handler) => prepareSession += handler;

        public static void DeRegisterPrepareSessionEventHandler(Action<PluginPrepareSessionEventNotification> handler) => prepareSession -= handler;

        public static void RegisterLogonEventHandler(Action<PluginSessionEventNotification> handler) => logon += handler;

        public static void DeRegisterLogonEventHandler(Action<PluginSessionEventNotification> handler) => logon -= handler;

        public static void RegisterPreLogoffEventHandler(Action<PluginSessionEventNotification> handler) => preLogoff += handler;

        public static void DeRegisterPreLogoffEventHandler(Action<PluginSessionEventNotification> handler) => preLogoff -= handler;

        public static void RegisterTerminateEventHandler(Action<PluginTerminateEventNotification> handler) => terminate += handler;

        public static void DeRegisterTerminateEventHandler(Action<PluginTerminateEventNotification> handler) => terminate -= handler;

        public static void DeliverPrepareSession(Guid sessionKey) => prepareSession?.Invoke(new PluginPrepareSessionEventNotification { SessionKey = sessionKey });

        public static void DeliverLogon(Guid sessionKey) => logon?.Invoke(new PluginSessionEventNotification { SessionKey = sessionKey });

        public static void DeliverPreLogoff(Guid sessionKey) => preLogoff?.Invoke(new PluginSessionEventNotification { SessionKey = sessionKey });

        public static void DeliverTerminate(Guid sessionKey) => terminate?.Invoke(new PluginTerminateEventNotification { SessionKey = sessionKey });
    }
}
