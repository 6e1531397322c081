using System;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Convert Unix timestamps to .Net DateTime instances.
    /// </summary>
    class UnixTime
    {
        internal static DateTime ToDateTime(UInt64 unixTime)
        {
            // Zero from the service means the time was never recorded, so it maps to
            // default(DateTime) rather than the Unix epoch itself.
            if (unixTime == 0)
                return new DateTime();          // not set

            return UnixBase.AddSeconds(unixTime);
        }

        // Unix base is 1/1/1970, containing Unix time 0, so Unix time t is DateTime(Unixbase).AddSeconds(t).
        static DateTime UnixBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
