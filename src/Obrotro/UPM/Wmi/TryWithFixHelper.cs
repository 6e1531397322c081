using System;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Runs a service call; when it throws, the exception is traced, the fix is applied and the
    /// call is tried again, up to the number of retries given.
    /// </summary>
    public static class TryWithFixHelper
    {
        /// <returns>true when the action ran through, false when the retries ran out</returns>
        public static bool Do(Action action, Action fix, int retries = 1)
        {
            for (int attempt = 0; ; ++attempt)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex)
                {
                    Cdf.Trace.TraceMsg("Service call failed on attempt {0}, exception {1}", attempt + 1, ex);
                    if (attempt >= retries)
                        return false;
                    fix();
                }
            }
        }
    }
}
