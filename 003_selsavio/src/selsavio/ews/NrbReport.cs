/*
 * Maps a finished scan's status to an alert event and a severity, then sends the report file
 * through the management provider's alert, with the file name as its argument. It returns false
 * only when no session is available.
 */
using System;
using JalviBex.AntiVirus.Utils;
using JalviBex.Management;

namespace selsavio.ews
{
    /// <summary>
    /// Sends a scanning report to the management server (managed mode):
    /// an alert through the management session with the report file attached
    /// </summary>
    internal class NrbReport
    {
        private AgentFSMAProvider mProvider;

        public NrbReport(AgentFSMAProvider provider)
        {
            mProvider = provider;
        }

        public bool SendReport(SCAN_STATUS status, string reportFile, bool infectionsFound)
        {
            if (mProvider == null || mProvider.FSMASession == null)
            {
                FSTrace.Trace(FSTrace.SEVR_WARN, "NrbReport: no FSMA session");
                return false;
            }

            // Only the scheduled statuses choose the scheduled report event;
            // ssSODSSuccessfulWithErrors shares ssSODSFailed's value, so it is included.
            bool scheduled = (status == SCAN_STATUS.ssSODSSuccessful || status == SCAN_STATUS.ssSODSAborted || status == SCAN_STATUS.ssSODSFailed);
            ushort eventId = scheduled ? AgentAlerts.infoScheduledScanningReport : AgentAlerts.infoManualScanningReport;

            uint severity = AlertSeverity.REPORT_INFO;
            // Infections take precedence: for example, ssSODSAborted with infections gives
            // REPORT_SECR, not REPORT_WARN.
            if (infectionsFound)
            {
                severity = AlertSeverity.REPORT_SECR;
            }
            else if (status == SCAN_STATUS.ssODSAborted || status == SCAN_STATUS.ssSODSAborted)
            {
                severity = AlertSeverity.REPORT_WARN;
            }
            else if (status == SCAN_STATUS.ssODSFailed || status == SCAN_STATUS.ssSODSFailed)
            {
                // ssODSSuccessfulWithErrors equals ssODSFailed, so a run with errors is reported
                // at REPORT_ERR.
                severity = AlertSeverity.REPORT_ERR;
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "NrbReport::SendReport({0}, {1})", status, reportFile);
            mProvider.SendAlert(severity, eventId, reportFile, new string[] { System.IO.Path.GetFileName(reportFile) });
            return true;
        }
    }
}
