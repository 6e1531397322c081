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

        public static IUpmComIdl UpmService { get; private set; }
    }
}
