/*
 * Sends service startup and shutdown notices to the BIOS through a control object resolved from
 * IoC, but only when the BIOS reports that it wants them. Whether notices are needed is queried
 * once and cached, so the first of SendInitializationNotice, SendShutdownNotice or
 * NotificationRequired does the query and later calls reuse it. Startup failures are logged and
 * swallowed, while shutdown failures propagate.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.Utilities;

namespace Intel.PerfTune.ServerUtilities
{
    public class ServiceInitShutdownNotice : IServiceInitShutdownNotice
    {
        /// <summary>
        /// This member is used to call into the BIOS drivers.
        /// It is a wrapper around the IOCTL calls with an organization
        /// that is separate from the driver code.
        /// </summary>
        private IBiosSettingControl biosControl = IoC.Resolve<IBiosSettingControl>();

        /// <summary>
        /// Null until the BIOS has been queried successfully; it then caches the answer for the
        /// object's lifetime.
        /// </summary>
        private Nullable<Boolean> initNoticeRequired = null;
        private Boolean _InitShutdownNotificationsRequired
        {
            get
            {
                Boolean retVal = false;

                if (initNoticeRequired != null)
                {
                    retVal = (Boolean)initNoticeRequired;
                }
                else
                {
                    byte noticeReqd = 0x0;
                    LoggerBase<Logger>.Trace("Querying if init notice is required from BIOS");
                    // If this call throws, the cache stays null and the next access queries again.
                    biosControl.InitNoticeRequired(out noticeReqd);
                    // Any nonzero byte counts as required.
                    if (noticeReqd > 0)
                    {
                        retVal = true;
                    }
                    initNoticeRequired = retVal;
                    LoggerBase<Logger>.Trace("Init notice required is: " + initNoticeRequired);
                }

                return retVal;
            }
        }

        public void SendInitializationNotice()
        {
            if (biosControl == null)
            {
                LoggerBase<Logger>.TraceError("BIOS did not initialize correctly");
                throw new InvalidOperationException("biosControl did not initialize correctly");
            }

            // The lazy BIOS query runs inside this try, so its failures are logged here too and
            // never reach the caller.
            try
            {
                if (_InitShutdownNotificationsRequired)
                {
                    ExceptionHandling.Log(EventLogEntryType.Information, "Sending service initialization notification SMI.");
                    biosControl.NotifyServiceInitialization();
                }
            }
            catch(Exception ex)
            {
                LoggerBase<Logger>.TraceError("Exception occurred sending service init notification: " + ex.ToString());
            }
        }

       public void SendShutdownNotice()
        {
            if (biosControl == null)
            {
                throw new InvalidOperationException("biosControl did not initialize correctly");
            }

            // Unlike startup, no try/catch here: query or notify exceptions reach the caller.
            if (_InitShutdownNotificationsRequired)
            {
                ExceptionHandling.Log(EventLogEntryType.Information, "Sending service shutdown notification SMI.");
                biosControl.NotifyServiceShutdown();
            }
        }

        public bool NotificationRequired()
        {
            // May trigger the first BIOS query and so can throw.
            return _InitShutdownNotificationsRequired;
        }
    }
}
