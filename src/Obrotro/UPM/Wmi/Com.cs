using System;
using UpmCom;

namespace Obrotro.UPM.Wmi
{
    public class Com
    {
        public static void Initialise()
        {
            try
            {
                UpmService = new UpmIdlClass();

                UPM_TASK_STATE state;
                uint exitCode;

                // Calling QueryTaskStatus checks that the service answers, so a COM failure shows
                // up here and not at first use.
                UpmService.QueryTaskStatus(0, out state, out exitCode);
            }
            catch (Exception ex)
            {
                Cdf.Trace.TraceMsg("Failed to initialise UPM COM, exception {0}", ex);
                // Rethrowing lets callers see the failure after it has been traced.
                throw;
            }
        }

        /// <summary>
        /// Connects to the service afresh, so that a call retried after a COM failure reaches it.
        /// </summary>
        public static void FixComServerException()
        {
            Cdf.Trace.TraceMsg("Reconnecting to the UPM COM server");
            UpmService = new UpmIdlClass();
        }

        public static IUpmComIdl UpmService { get; private set; }
    }
}
