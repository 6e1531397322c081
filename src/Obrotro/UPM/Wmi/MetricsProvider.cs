/*
 * Publishes profile-management metrics through WMI. The provider class registers six
 * instrumentation types when it is constructed, unregisters them on Dispose, and forwards session
 * lifecycle events to the Session and LogonTimings types. The Product singleton reports a version
 * and an enabled flag fetched over COM, passing through a lazy refresher on every property read.
 */
using System;
using System.Management.Instrumentation;

using static Obrotro.UPM.Wmi.Cdf;



namespace Obrotro.UPM.Wmi
{
    public class MetricsProvider : IDisposable
    {
        public MetricsProvider()
        {
            // A failed registration is traced and rethrown, so no provider object exists
            // afterwards and Dispose can't undo types that were registered before the failure.
            try
            {
                InstrumentationManager.RegisterType(typeof(Session));
                InstrumentationManager.RegisterType(typeof(LogoffTimings));
                InstrumentationManager.RegisterType(typeof(LogonTimings));
                InstrumentationManager.RegisterType(typeof(Configuration));
                InstrumentationManager.RegisterType(typeof(Diagnostics));
                InstrumentationManager.RegisterType(typeof(Product));
            }
            catch (Exception ex)
            {
                Trace.TraceMsg("Failed to register a WMI type, ex {0}", ex);
                throw;
            }
        }
        public void Dispose()
        {
            InstrumentationManager.UnregisterType(typeof(Session));
            InstrumentationManager.UnregisterType(typeof(LogoffTimings));
            InstrumentationManager.UnregisterType(typeof(LogonTimings));
            InstrumentationManager.UnregisterType(typeof(Configuration));
            InstrumentationManager.UnregisterType(typeof(Diagnostics));
            InstrumentationManager.UnregisterType(typeof(Product));
        }
        /// <summary>
        /// Every event converts the GUID with ToString, so all types receive the session key in one
        /// string format.
        /// </summary>
        public void PrepareSession(Guid sessionKey)
        {
            LogonTimings.PrepareSession(sessionKey.ToString());
        }
        public void Logon(Guid sessionKey)
        {
            Session.AddSession(sessionKey.ToString());
        }
        public void LogoffStarted(Guid sessionKey)
        {
            Session.LogoffStarted(sessionKey.ToString());
        }
        public void LogoffComplete(Guid sessionKey)
        {
            Session.LogoffComplete(sessionKey.ToString());
        }
    }

    #region Product

    [ManagementEntity(Singleton = true, Name = "Product")]
    class Product
    {
        [ManagementBind]
        public Product()
        {
            this.m_version = string.Empty;
            this.m_enabled = 0;
            this.refresher = new LazyRefresher(5, RefreshProductDetails);
        }

        [ManagementProbe]
        public string Version
        {
            get
            {
                // Refresh may call RefreshProductDetails, but its result is ignored here; the
                // getter returns whatever the field holds afterwards, which starts as the empty
                // string.
                refresher.Refresh();
                Trace.TraceMsg("Product: returning version {0}", this.m_version);
                return this.m_version;
            }
        }

        /// <summary>
        /// m_enabled is an int filled by the COM call, and any nonzero value reads as true.
        /// </summary>
        [ManagementProbe]
        public bool Enabled
        {
            get
            {
                refresher.Refresh();
                return this.m_enabled != 0;
            }
        }

        /// <summary>
        /// Returns true only when the helper reports success and the COM status is zero; a false
        /// helper result or any exception gives false. The out arguments write straight into the
        /// fields, so they can change even when status is nonzero.
        /// </summary>
        private bool RefreshProductDetails()
        {
            uint status = 0;
            try
            {
                if (TryWithFixHelper.Do(() =>
                    {
                        Com.UpmService.QueryUpmInfo(out this.m_version, out this.m_enabled, out status);
                    },
                    Com.FixComServerException, 1))
                {
                    return status == 0u;
                }

            }
            catch (Exception ex)
            {
                Trace.TraceMsg("Product::RefreshProductDetails caught exception {0}", ex);
            }

            return false;
        }

        private string m_version;
        private int m_enabled;
        private LazyRefresher refresher;
    }

    #endregion

}
