using System.ComponentModel;
using Obrotro.Diagnostics;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Provides the GUID and RunInstaller attribution, as well as the tracing module declaration required by each
    /// assembly that uses the diagnostic framework.
    /// </summary>
    [TracingModuleAttribute("UPM_WMI", "29E1B66B-7BD1-44D7-9AD6-065902662048")]
    [ RunInstaller( true ) ]
    public class Cdf : TraceModule
    {
        /// <summary>
        /// Returns the Trace object for this module.
        /// </summary>
        public static Trace Trace
        {
            get
            {
                return c_trace;
            }
        }

        /// <summary>
        /// A single Trace instance built when the class is initialised and shared by every caller;
        /// the Trace property always returns this same object.
        /// </summary>
        private static Trace c_trace =
            new Trace(typeof(Cdf));
    }
}
