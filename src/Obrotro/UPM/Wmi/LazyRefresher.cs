/*
 * Runs a refresh callback at most once per interval; a failed callback is retried on the next
 * call.
 */
using System;

namespace Obrotro.UPM.Wmi
{
    public class LazyRefresher
    {
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Refresh call runs the callback.
        /// </summary>
        private DateTime lastUpdateTime;

        public LazyRefresher(int seconds, Func<bool> refresher)
        {
            RefreshTime = TimeSpan.FromSeconds(seconds);
            RefreshFunction = refresher;
        }

        public TimeSpan RefreshTime { get; set; }

        public Func<bool> RefreshFunction { get; set; }

        public void Refresh()
        {
            if (lastUpdateTime.Add(RefreshTime) <= DateTime.UtcNow)
            {
                // A false result leaves the timestamp unchanged, so the next call retries at once.
                if (RefreshFunction.Invoke() == true)
                    lastUpdateTime = DateTime.UtcNow;
            }
        }
    }
}
