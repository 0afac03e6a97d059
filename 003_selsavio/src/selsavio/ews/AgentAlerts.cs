/*
 * Numeric event IDs for scan alerts, grouped in tens by outcome (started 13x, finished 14x,
 * aborted 15x, failed 16x, postponed 17x, report 19x), with the last digit choosing manual 0,
 * initial 1 or scheduled 2.
 */
namespace selsavio.ews
{
    internal static class AgentAlerts
    {
        public static ushort infoManualScanningStarted = (ushort)130;
        public static ushort infoInitialScanningStarted = (ushort)131;
        public static ushort infoScheduledScanningStarted = (ushort)132;

        public static ushort infoManualScanningFinished = (ushort)140;
        public static ushort infoInitialScanningFinished = (ushort)141;
        public static ushort infoScheduledScanningFinished = (ushort)142;

        public static ushort warnManualScanningAborted = (ushort)150;
        public static ushort warnInitialScanningAborted = (ushort)151;
        public static ushort warnScheduledScanningAborted = (ushort)152;

        public static ushort errManualScanningFailed = (ushort)160;
        public static ushort errInitialScanningFailed = (ushort)161;
        public static ushort errScheduledScanningFailed = (ushort)162;

        /// <summary>
        /// Only the scheduled kind has a postponed ID; 172 keeps the scheduled last digit.
        /// </summary>
        public static ushort infoScheduledScanningPostponed = (ushort)172;

        public static ushort infoManualScanningReport = (ushort)190;
        public static ushort infoInitialScanningReport = (ushort)191;
        public static ushort infoScheduledScanningReport = (ushort)192;
    }

}
