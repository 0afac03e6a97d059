/*
 * Turns one global configuration object into a fixed snapshot of mail-scanning policy for a single
 * message direction: inbound, internal or outbound. The constructor copies that direction's flags
 * and raw action codes. It resolves named file and keyword lists and notification templates from
 * the Settings tables through the private helpers. It also compiles the content-filter keyword
 * lists into native handles from cfsupport.dll. getScanSettings builds one snapshot per direction
 * on first use from SYNETRADaemon.getSettings() and caches it; resetScanSettingsCache drops all
 * three, so the next call rebuilds them. While a message is processed, callers query the snapshot
 * through ContentFilteringMatch and the trusted-address methods, and the finalizer releases the
 * native handles the instance owns.
 */
using System;
using System.Runtime.InteropServices;
namespace JalviBex.AntiVirus.Exchange.Transport
{
    using fsAntiVirus = JalviBex.AntiVirus.Utils;
    /// <summary>
    /// Every readonly field is set once in the config constructor from a single Settings object. A
    /// configuration change therefore reaches scanning only after the cache is reset and a new
    /// instance is built. The two content-filter handles are the only mutable state.
    /// </summary>
    class ScanSettings
    {
        // mail type id
        public readonly int mtype;
        // attachment stripping settings
        public readonly bool AttStrip = false;
        /// <summary>
        /// AttStripInclude and AttStripExclude are null when AttStrip is off. Otherwise they come
        /// from getSettingsList, which returns an empty list rather than null when no active list
        /// has the configured name.
        /// </summary>
        public readonly fsAntiVirus.MatchList AttStripInclude = null;
        public readonly fsAntiVirus.MatchList AttStripExclude = null;
        /// <summary>
        /// Set true for every configured action except Drop_Attachment, so an unknown action code
        /// also stops the message.
        /// </summary>
        public readonly bool AttStripStopMessage = false;
        public readonly bool AttStripQuarantine = false;
        /// <summary>
        /// Loaded only when AttStripQuarantine is on; otherwise null.
        /// </summary>
        public readonly fsAntiVirus.MatchList AttStripQuarantineExclude = null;
        /// <summary>
        /// The initializers are null, but the constructor always overwrites the warning text and
        /// subject fields through getSettingsWarningTemplate, which starts from empty strings.
        /// After construction they are "" when no template is found, never null.
        /// </summary>
        public readonly string AttStripWarnTextToSender = null;
        public readonly string AttStripWarnSubjToSender = null;
        public readonly string AttStripWarnTextToRecipient = null;
        public readonly string AttStripWarnSubjToRecipient = null;
        /// <summary>
        /// Unlike the include and exclude lists, this list is loaded whether or not stripping is
        /// enabled.
        /// </summary>
        public readonly fsAntiVirus.MatchList AttStripWarnExclude = null;
        /// <summary>
        /// Produced by getTrapSeverity, so a configured 0 or any value outside 1..5 becomes
        /// REPORT_NONE.
        /// </summary>
        public readonly FSTrapSeverity AttStripAdminSeverity = FSTrapSeverity.REPORT_NONE;

        // av scanning settings
        public readonly bool AttScan = false;
        /// <summary>
        /// Read straight from configuration and not gated by AttScan, so it can be true while
        /// scanning is off.
        /// </summary>
        public readonly bool AttScanHeuristic = false;
        /// <summary>
        /// Null when AttScan is off; otherwise a list, possibly empty.
        /// </summary>
        public readonly fsAntiVirus.MatchList AttScanInclude = null;
        public readonly fsAntiVirus.MatchList AttScanExclude = null;
        /// <summary>
        /// True for any configured value other than the Disabled constant.
        /// </summary>
        public readonly bool AttScanDisinfect = false;
        /// <summary>
        /// Opposite polarity to AttStripStopMessage: true only for the Drop_the_Whole_Message
        /// action, and false for any other or unknown code.
        /// </summary>
        public readonly bool AttScanStopMessage = false;
        public readonly bool AttScanQuarantine = false;
        public readonly fsAntiVirus.MatchList AttScanQuarantineExclude = null;
        public readonly string AttScanWarnTextToSender = null;
        public readonly string AttScanWarnSubjToSender = null;
        public readonly string AttScanWarnTextToRecipient = null;
        public readonly string AttScanWarnSubjToRecipient = null;
        /// <summary>
        /// Loaded in every direction whether or not AttScan is on.
        /// </summary>
        public readonly fsAntiVirus.MatchList AttScanWarnExclude = null;
        public readonly FSTrapSeverity AttScanAdminSeverity = FSTrapSeverity.REPORT_NONE;

        // grayware scanning settings
        public readonly bool GraywareScan = false;
        /// <summary>
        /// The raw configured action code, copied without validation or mapping.
        /// </summary>
        public readonly int GraywareAction = 0;
        /// <summary>
        /// GraywareExclude and GraywareWarnExclude are null unless GraywareScan is true, which also
        /// requires virus scanning in the same direction.
        /// </summary>
        public readonly fsAntiVirus.MatchList GraywareExclude = null;
        /// <summary>
        /// GraywareQuarantine is taken from its own setting and is not gated by GraywareScan. Its
        /// exclusion list depends only on this flag.
        /// </summary>
        public readonly bool GraywareQuarantine = false;
        public readonly fsAntiVirus.MatchList GraywareQuarantineExclude = null;
        public readonly FSTrapSeverity GraywareAdminSeverity = FSTrapSeverity.REPORT_NONE;
        public readonly fsAntiVirus.MatchList GraywareWarnExclude = null;
        /// <summary>
        /// The grayware templates fall back to the virus warning defaults, not to separate grayware
        /// defaults.
        /// </summary>
        public readonly string GraywareWarnTextToSender = null;
        public readonly string GraywareWarnSubjToSender = null;
        public readonly string GraywareWarnTextToRecipient = null;
        public readonly string GraywareWarnSubjToRecipient = null;

        // scan-inside-archive settings
        public readonly bool ScanArch = false;
        /// <summary>
        /// The archive lists are kept as newline-joined strings rather than MatchList objects. They
        /// are null when ScanArch is off and "" when the list cannot be read.
        /// </summary>
        public readonly string ScanArchIncluded = null;
        public readonly string ScanArchExcluded = null;
        /// <summary>
        /// Non-null only when ScanArch and the direction's disallowed-files-inside-archive flag are
        /// both set.
        /// </summary>
        public readonly string ScanArchDisallowedFiles = null;
        /// <summary>
        /// The nesting limit and the three action codes are copied as raw ints even when ScanArch
        /// is off.
        /// </summary>
        public readonly int ScanArchMaxNestedLevel = 0;
        public readonly int ScanArchMaxNestedLevelAction = 0;
        public readonly int ScanArchPassProtectedAction = 0;
        public readonly int ScanArchDisallowedFilesAction = 0;
        public readonly bool ScanArchQuarantine = false;
        public readonly FSTrapSeverity ScanArchAdminSeverity = FSTrapSeverity.REPORT_NONE;

        // scan-inside-message settings
        public readonly bool ProactiveVirusDetection = false;
        /// <summary>
        /// True for any configured value other than the Disabled constant.
        /// </summary>
        public readonly bool FileTypeRecognition = false;

        /// <summary>
        /// Raw action code for malformed mail; the nesting level and action below are also copied
        /// unchanged.
        /// </summary>
        public readonly int MailformedMailAction = 0;
        public readonly int MaxNestedMessagesLevel = 0;
        public readonly int MaxNestedMessagesAction = 0;

        /// <summary>
        /// True unless the direction's setting equals its Disabled constant.
        /// </summary>
        public readonly bool QuarantineProblematicMails = false;
        public readonly FSTrapSeverity ProblematicMailAdminSeverity = FSTrapSeverity.REPORT_NONE;
        /// <summary>
        /// Filled after the direction switch in every direction, using the default template names
        /// as the primary names with no fallback.
        /// </summary>
        public readonly string SecurityWarnTextToSender = null, SecurityWarnSubjToSender = null;
        public readonly string SecurityWarnTextToRecipient = null, SecurityWarnSubjToRecipient = null;

        // spam filtering
        public readonly bool SpamFiltering = false;
        public readonly bool HeuristicSpamAnaysis = false;
        /// <summary>
        /// Starts at 9. The internal and outbound branches also set 9 explicitly, and only inbound
        /// copies a configured level.
        /// </summary>
        public readonly int SpamFilteringLevel = 9;
        /// <summary>
        /// Maps a spam confidence level to a raw action code. It exists only for inbound snapshots
        /// and is null for internal and outbound, so callers must test for null before lookups.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<int, int> spamActions;
        public readonly bool addSpamXheaderFlag = false;
        public readonly bool addSpamXheaderSummary = false;
        /// <summary>
        /// modifySpamSubject and forwardSpamTo are null when the feature is off or the address is
        /// empty, so consumers test only for null.
        /// </summary>
        public readonly string modifySpamSubject = null;
        public readonly string forwardSpamTo = null;
        public readonly int spamMaxMailSize = 0;

        // safe/block lists
        public readonly fsAntiVirus.MatchList safeSenders = null;
        public readonly fsAntiVirus.MatchList safeRecipients = null;
        public readonly fsAntiVirus.MatchList blockedSenders = null;
        public readonly fsAntiVirus.MatchList blockedRecipients = null;

        // trusted senders/receipient
        public readonly fsAntiVirus.MatchList trustedSenders = null;
        public readonly fsAntiVirus.MatchList trustedRecipients = null;

        // content filtering settings
        public readonly bool ContentFiltering = false;
        /// <summary>
        /// Raw action code for disallowed content, copied without validation.
        /// </summary>
        public readonly int ContentFilteringAction = 0;
        public readonly string ContentFilteringWarnTextToSender = null;
        public readonly string ContentFilteringWarnSubjToSender = null;
        public readonly string ContentFilteringWarnTextToRecipient = null;
        public readonly string ContentFilteringWarnSubjToRecipient = null;
        public readonly FSTrapSeverity ContentFilteringAdminSeverity = FSTrapSeverity.REPORT_NONE;
        /// <summary>
        /// Native compiled-keyword handles owned by this instance and released in the finalizer.
        /// They are not readonly so the finalizer can zero them after release. IntPtr.Zero means
        /// there is nothing to match, either because filtering is off or because the list is empty.
        /// </summary>
        public IntPtr ContentFilteringText = IntPtr.Zero;
        public IntPtr ContentFilteringSubj = IntPtr.Zero;

        // add disclaimer
        public readonly bool AddDisclaimer = false;
        /// <summary>
        /// Non-null only in the outbound branch, when the disclaimer option is Yes and the text is
        /// non-empty.
        /// </summary>
        public readonly string DisclaimerText = null;

        // temp folder
        public readonly string tempFolder = null;

        #region Native imports

        /// <summary>
        /// Passes the keyword string as UTF-16 together with the separator character and receives
        /// an opaque handle. That handle is later given to the match and release imports.
        /// </summary>
        [DllImport("cfsupport.dll", EntryPoint = "ContentFiltering_Compile",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr intlContentFiltering_Compile(String strKeywords, char cSeparator);

        [DllImport("cfsupport.dll", EntryPoint = "ContentFiltering_AddRef",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern void intlContentFiltering_AddRef(IntPtr compiledKeywords);

        /// <summary>
        /// Called once for each non-zero handle, from the finalizer through
        /// ContentFiltering_Release.
        /// </summary>
        [DllImport("cfsupport.dll", EntryPoint = "ContentFiltering_Release",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern void intlContentFiltering_Release(IntPtr compiledKeywords);

        /// <summary>
        /// Because the charset is Unicode, textLength is passed as text.Length, which is a count of
        /// UTF-16 code units.
        /// </summary>
        [DllImport("cfsupport.dll", EntryPoint = "ContentFiltering_Match",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern Boolean intlContentFiltering_Match
                (IntPtr compiledKeywords, String text, Int32 textLength);

        /// <summary>
        /// The native side writes the match description into resBuffer as a wide string and is told
        /// the buffer size in characters through resBufferLeng.
        /// </summary>
        [DllImport("cfsupport.dll", EntryPoint = "ContentFiltering_MatchWithResult",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern Boolean intlContentFiltering_MatchWithResult
                (IntPtr compiledKeywords, String text, Int32 textLength,
                [MarshalAs(UnmanagedType.LPWStr)]System.Text.StringBuilder resBuffer, UInt32 resBufferLeng);

        #endregion

        /// <summary>
        /// Template names used as fallbacks by getSettingsWarningTemplate when the configured
        /// template is missing or inactive. The two notification names also serve as the primary
        /// names for the security warning templates.
        /// </summary>
        private static string defNotifToRecipient = @"Default Notification to Recipient";
        private static string defNotifToSender = @"Default Notification to Sender";
        private static string defVirusWarnToRecipient = @"Default Virus Warning to Recipient";
        private static string defVirusWarnToSender = @"Default Virus Warning to Sender";
        private static string defContentFilterWarnToRecipient = null;  // as recipient is not constant we have not default either
        private static string defContentFilterWarnToSender = @"Default Disallowed Content Warning to Sender";

        /// <summary>
        /// Throws so that every instance must come from the Settings-based constructor.
        /// </summary>
        public ScanSettings() { throw new ArgumentException("Don't use this constructor"); }

        /// <summary>
        /// Releases each native handle once and then zeroes it, so a second pass cannot release it
        /// again. A snapshot dropped from the cache keeps valid handles until the garbage collector
        /// finalizes it, so a caller still holding that snapshot can keep matching.
        /// </summary>
        ~ScanSettings()
        {
            if (ContentFilteringText != IntPtr.Zero)
            {
                ContentFiltering_Release(ContentFilteringText);
                ContentFilteringText = IntPtr.Zero;
            }
            if (ContentFilteringSubj != IntPtr.Zero)
            {
                ContentFiltering_Release(ContentFilteringSubj);
                ContentFilteringSubj = IntPtr.Zero;
            }
        }

        // constructor from config object
        public ScanSettings(Settings s, FSMessageType mType)
        {
            // A null Settings raises ArgumentException; getScanSettings catches this and returns
            // null.
            if (s == null) { throw new System.ArgumentException("Settings arg. is null"); }

            // Stores the integer value of the enum for later use by consumers.
            mtype = (int)mType;
            // The three branches have the same shape. The default label shares the outbound
            // branch, so an unrecognised message type receives outbound policy, including the
            // disclaimer.
            switch (mType)
            {
            case FSMessageType.inboundMessage:
                // stripping
                AttStrip = (s.InboundStripAttachments != 0);
                // Lists behind a feature flag are loaded only when the flag is on and are null
                // otherwise, so consumers must check the flag or test for null.
                AttStripInclude = AttStrip ? getSettingsList(s, s.InboundStripAttachmentsList) : null;
                AttStripExclude = AttStrip ? getSettingsList(s, s.InboundStripAttachmentsExcludedList) : null;
                // The ternary maps Drop_Attachment to false and every other action value to true.
                AttStripStopMessage = (s.InboundActionOnDisallowedAttachments == Settings.InboundActionOnDisallowedAttachments_Drop_Attachment
                                        ? false : true);
                AttStripQuarantine = s.InboundQuarantineStrippedAttachments != Settings.InboundQuarantineStrippedAttachments_Disabled;
                AttStripQuarantineExclude = AttStripQuarantine ? getSettingsList(s, s.InboundStripAttachmentsQuarantineExcludedList) : null;
                // Looks up the configured recipient template and falls back to the default
                // notification template.
                getSettingsWarningTemplate(s, s.InboundStripAttachmentsRecipientNotificationTemplate, defNotifToRecipient, ref AttStripWarnTextToRecipient, ref AttStripWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InboundStripAttachmentsSenderNotificationTemplate, defNotifToSender, ref AttStripWarnTextToSender, ref AttStripWarnSubjToSender);
                // Loaded regardless of AttStrip, so notification exclusions are available even
                // when stripping is off.
                AttStripWarnExclude = getSettingsList(s, s.InboundStripAttachmentsWithoutNotification);
                AttStripAdminSeverity = getTrapSeverity(s.InboundStripAttachmentsAdminNotification);

                // antivirus
                AttScan = s.InboundVirusScan != 0;
                AttScanHeuristic = s.InboundVirusScanHeuristic != 0;
                AttScanInclude = AttScan ? getSettingsList(s, s.InboundVirusScanAttachmentsList) : null;
                AttScanExclude = AttScan ? getSettingsList(s, s.InboundVirusScanExcludedAttachmentsList) : null;
                AttScanDisinfect = s.InboundVirusScanDisinfection != Settings.InboundVirusScanDisinfection_Disabled;
                // Only the Drop_the_Whole_Message code sets this flag; every other action leaves
                // it false.
                AttScanStopMessage = s.InboundVirusScanActionOnInfection == Settings.InboundVirusScanActionOnInfection_Drop_the_Whole_Message;
                AttScanQuarantine = s.InboundVirusScanQuarantineInfected != Settings.InboundVirusScanQuarantineInfected_Disabled;
                AttScanQuarantineExclude = AttScanQuarantine ? getSettingsList(s, s.InboundVirusScanQuarantineExcludedList) : null;
                getSettingsWarningTemplate(s, s.InboundVirusScanRecipientNotificationTemplate, defVirusWarnToRecipient, ref AttScanWarnTextToRecipient, ref AttScanWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InboundVirusScanSenderNotificationTemplate, defVirusWarnToSender, ref AttScanWarnTextToSender, ref AttScanWarnSubjToSender);
                AttScanWarnExclude = getSettingsList(s, s.InboundVirusScanWithoutNotification);
                AttScanAdminSeverity = getTrapSeverity(s.InboundVirusScanAdminNotification);

                // Grayware scanning needs both settings. For example, InboundGraywareScan 1 with
                // InboundVirusScan 0 gives false, and GraywareExclude and GraywareWarnExclude then
                // stay null.
                GraywareScan = ((s.InboundGraywareScan != 0) &&
                                (s.InboundVirusScan != 0));
                GraywareAction = s.InboundActionOnGrayware;
                GraywareExclude = GraywareScan ? getSettingsList(s, s.InboundGraywareExclusionList) : null;
                GraywareAdminSeverity = getTrapSeverity(s.InboundGraywareScanAdminNotification);
                GraywareQuarantine = s.InboundQuarantineGrayware != 0;
                GraywareQuarantineExclude = GraywareQuarantine ? getSettingsList(s, s.InboundGraywareQuarantineExcludedList) : null;
                GraywareWarnExclude = GraywareScan ? getSettingsList(s, s.InboundGraywareScanWithoutNotification) : null;
                // The grayware notifications use the virus warning defaults as their fallbacks.
                getSettingsWarningTemplate(s, s.InboundGraywareScanRecipientNotificationTemplate, defVirusWarnToRecipient, ref GraywareWarnTextToRecipient, ref GraywareWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InboundGraywareScanSenderNotificationTemplate, defVirusWarnToSender, ref GraywareWarnTextToSender, ref GraywareWarnSubjToSender);

                // scan attachments inside archives
                ScanArch = s.InboundVirusScanInsideArchive != 0;
                // Joins the archive include list with '\n'. A missing list yields "", not null,
                // because ScanArch is already true here.
                ScanArchIncluded = ScanArch ? getSettingsListAsString(s, s.InboundVirusScanInsideArchiveList, '\n') : null;
                ScanArchExcluded = ScanArch ? getSettingsListAsString(s, s.InboundVirusScanInsideArchiveExcludedList, '\n') : null;
                ScanArchMaxNestedLevel = s.InboundMaxArchiveNestedLevel;
                ScanArchMaxNestedLevelAction = s.InboundActionOnArchivesExceededNestLevels;
                ScanArchPassProtectedAction = s.InboundActionOnPwdProtectedArchives;
                ScanArchQuarantine = s.InboundQuarantineDroppedArchives != Settings.InboundQuarantineDroppedArchives_Disabled;
                ScanArchAdminSeverity = getTrapSeverity(s.InboundProblematicArchiveAdminNotification);

                // scan inside message
                ProactiveVirusDetection = s.InboundProactiveVirusThreatDetection != Settings.InboundQuarantineDroppedArchives_Disabled;
                FileTypeRecognition = s.InboundUseFileTypeRecognition != Settings.InboundUseFileTypeRecognition_Disabled;
                MailformedMailAction = s.InboundActionOnMalformedMails;
                MaxNestedMessagesLevel = s.InboundMaxMailNestedLevel;
                MaxNestedMessagesAction = s.InboundActionOnMailsExceededNestLevels;
                QuarantineProblematicMails = s.InboundQuarantineProblematicMails != Settings.InboundQuarantineProblematicMails_Disabled;
                ProblematicMailAdminSeverity = getTrapSeverity(s.InboundProblematicMailAdminNotification);

                // This reads ScanArch, so it must stay after ScanArch is assigned; moving it above
                // would always yield null.
                ScanArchDisallowedFiles = (ScanArch && s.InboundScanDisallowedFilesInsideArchive != 0) ?
                                                                getSettingsListAsString(s, s.InboundScanDisallowedFilesInsideArchiveList, '\n') : null;
                ScanArchDisallowedFilesAction = s.InboundActionOnDisallowedFilesInsideArchives;

                // spam filtering
                SpamFiltering = (s.InboundSpamFiltering > 0);
                HeuristicSpamAnaysis = (s.InboundHeuristicSpamAnalysis > 0);
                SpamFilteringLevel = s.InboundSpamFilteringLevel;
                // The loop that follows keeps the first action for each confidence level. For
                // example, rows (7, A) and (7, B) produce {7: A}, and the second row is ignored.
                spamActions = new System.Collections.Generic.Dictionary<int, int>();
                addSpamXheaderFlag = (s.InboundAddXHeaderSpamFlag > 0);
                addSpamXheaderSummary = (s.InboundAddXHeaderSpamSummary > 0);
                // The configured subject text is used only when the modify flag is positive;
                // otherwise the value is null.
                modifySpamSubject = (s.InboundModifySpamMessageSubject > 0) ?
                                    s.InboundTextToSpamMessageSubject : null;
                // An empty forwarding address becomes null, so a consumer needs only a null check.
                forwardSpamTo = (!string.IsNullOrEmpty(s.InboundForwardSpamToEmailAddress)) ?
                                    s.InboundForwardSpamToEmailAddress : null;
                spamMaxMailSize = s.InboundSpamFilterMaxMailSize;
                // spam actions
                foreach (xInboundActionOnSpamMessageTable r in s.InboundActionOnSpamMessageTable)
                {
                    // assumption: config data is sanitized. no duplicate entries (same confidence value), no invalid values.
                    if (!spamActions.ContainsKey(r.InboundSpamConfidenceLevel))
                        spamActions.Add(r.InboundSpamConfidenceLevel, r.InboundActionOnSpam);
                }
                // trusted sender/recipients
                trustedSenders = getSettingsList(s, s.InboundMailTrustedSenders);
                // The trusted lists are loaded in every branch; they come back empty rather than
                // null when the named list is absent.
                trustedRecipients = getSettingsList(s, s.InboundMailTrustedRecipients);
                // safe sender/recipients
                safeSenders = getSettingsList(s, s.InboundSafeSenders);
                // The safe and blocked lists are loaded only in this inbound branch.
                safeRecipients = getSettingsList(s, s.InboundSafeRecipients);
                // blocked sender/recipients
                blockedSenders = getSettingsList(s, s.InboundBlockedSenders);
                blockedRecipients = getSettingsList(s, s.InboundBlockedRecipients);

                // content filtering
                ContentFiltering = (s.InboundFilterContent != 0);
                ContentFilteringAction = s.InboundActionOnDisallowedContent;
                ContentFilteringAdminSeverity = getTrapSeverity(s.InboundContentFilterAdminNotification);
                // defContentFilterWarnToRecipient is null, so no default is tried. The recipient
                // text and subject stay "" unless the configured template exists and is active.
                getSettingsWarningTemplate(s, s.InboundContentFilterRecipientNotificationTemplate, defContentFilterWarnToRecipient, ref ContentFilteringWarnTextToRecipient, ref ContentFilteringWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InboundContentFilterSenderNotificationTemplate, defContentFilterWarnToSender, ref ContentFilteringWarnTextToSender, ref ContentFilteringWarnSubjToSender);
                // Each call may create a native handle that this instance then owns. The result is
                // IntPtr.Zero when filtering is off or the keyword list is empty.
                ContentFilteringText = ContentFiltering ? getCompiledContentFilterKeywords(s, s.InboundDisallowedKeywordsMessageText) : IntPtr.Zero;
                ContentFilteringSubj = ContentFiltering ? getCompiledContentFilterKeywords(s, s.InboundDisallowedKeywordsMessageSubject) : IntPtr.Zero;
                break;

            // Mirrors the inbound branch field for field, except that spam settings and safe or
            // blocked lists are forced off or null.
            case FSMessageType.internalMessage:
                // stripping
                AttStrip = (s.InternalStripAttachments != 0);
                AttStripInclude = AttStrip ? getSettingsList(s, s.InternalStripAttachmentsList) : null;
                AttStripExclude = AttStrip ? getSettingsList(s, s.InternalStripAttachmentsExcludedList) : null;
                AttStripStopMessage = (s.InternalActionOnDisallowedAttachments == Settings.InternalActionOnDisallowedAttachments_Drop_Attachment
                                        ? false : true);
                AttStripQuarantine = s.InternalQuarantineStrippedAttachments != Settings.InternalQuarantineStrippedAttachments_Disabled;
                AttStripQuarantineExclude = AttStripQuarantine ? getSettingsList(s, s.InternalStripAttachmentsQuarantineExcludedList) : null;
                getSettingsWarningTemplate(s, s.InternalStripAttachmentsRecipientNotificationTemplate, defNotifToRecipient, ref AttStripWarnTextToRecipient, ref AttStripWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InternalStripAttachmentsSenderNotificationTemplate, defNotifToSender, ref AttStripWarnTextToSender, ref AttStripWarnSubjToSender);
                AttStripWarnExclude = getSettingsList(s, s.InternalStripAttachmentsWithoutNotification);
                AttStripAdminSeverity = getTrapSeverity(s.InternalStripAttachmentsAdminNotification);

                // antivirus
                AttScan = s.InternalVirusScan != 0;
                AttScanHeuristic = s.InternalVirusScanHeuristic != 0;
                AttScanInclude = AttScan ? getSettingsList(s, s.InternalVirusScanAttachmentsList) : null;
                AttScanExclude = AttScan ? getSettingsList(s, s.InternalVirusScanExcludedAttachmentsList) : null;
                AttScanDisinfect = s.InternalVirusScanDisinfection != Settings.InternalVirusScanDisinfection_Disabled;
                AttScanStopMessage = s.InternalVirusScanActionOnInfection == Settings.InternalVirusScanActionOnInfection_Drop_the_Whole_Message;
                AttScanQuarantine = s.InternalVirusScanQuarantineInfected != Settings.InternalVirusScanQuarantineInfected_Disabled;
                AttScanQuarantineExclude = AttScanQuarantine ? getSettingsList(s, s.InternalVirusScanQuarantineExcludedList) : null;
                getSettingsWarningTemplate(s, s.InternalVirusScanRecipientNotificationTemplate, defVirusWarnToRecipient, ref AttScanWarnTextToRecipient, ref AttScanWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InternalVirusScanSenderNotificationTemplate, defVirusWarnToSender, ref AttScanWarnTextToSender, ref AttScanWarnSubjToSender);
                AttScanWarnExclude = getSettingsList(s, s.InternalVirusScanWithoutNotification);
                AttScanAdminSeverity = getTrapSeverity(s.InternalVirusScanAdminNotification);

                GraywareScan = ((s.InternalGraywareScan != 0) &&
                                (s.InternalVirusScan != 0));
                GraywareAction = s.InternalActionOnGrayware;
                GraywareExclude = GraywareScan ? getSettingsList(s, s.InternalGraywareExclusionList) : null;
                GraywareAdminSeverity = getTrapSeverity(s.InternalGraywareScanAdminNotification);
                GraywareQuarantine = s.InternalQuarantineGrayware != 0;
                GraywareQuarantineExclude = GraywareQuarantine ? getSettingsList(s, s.InternalGraywareQuarantineExcludedList) : null;
                GraywareWarnExclude = GraywareScan ? getSettingsList(s, s.InternalGraywareScanWithoutNotification) : null;
                getSettingsWarningTemplate(s, s.InternalGraywareScanRecipientNotificationTemplate, defVirusWarnToRecipient, ref GraywareWarnTextToRecipient, ref GraywareWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InternalGraywareScanSenderNotificationTemplate, defVirusWarnToSender, ref GraywareWarnTextToSender, ref GraywareWarnSubjToSender);

                // scan attachments inside archives
                ScanArch = s.InternalVirusScanInsideArchive != 0;
                ScanArchIncluded = ScanArch ? getSettingsListAsString(s, s.InternalVirusScanInsideArchiveList, '\n') : null;
                ScanArchExcluded = ScanArch ? getSettingsListAsString(s, s.InternalVirusScanInsideArchiveExcludedList, '\n') : null;
                ScanArchMaxNestedLevel = s.InternalMaxArchiveNestedLevel;
                ScanArchMaxNestedLevelAction = s.InternalActionOnArchivesExceededNestLevels;
                ScanArchPassProtectedAction = s.InternalActionOnPwdProtectedArchives;
                ScanArchQuarantine = s.InternalQuarantineDroppedArchives != Settings.InternalQuarantineDroppedArchives_Disabled;
                ScanArchAdminSeverity = getTrapSeverity(s.InternalProblematicArchiveAdminNotification);

                // scan inside message
                ProactiveVirusDetection = s.InternalProactiveVirusThreatDetection != Settings.InternalQuarantineDroppedArchives_Disabled;
                FileTypeRecognition = s.InternalUseFileTypeRecognition != Settings.InternalUseFileTypeRecognition_Disabled;
                MailformedMailAction = s.InternalActionOnMalformedMails;
                MaxNestedMessagesLevel = s.InternalMaxMailNestedLevel;
                MaxNestedMessagesAction = s.InternalActionOnMailsExceededNestLevels;
                QuarantineProblematicMails = s.InternalQuarantineProblematicMails != Settings.InternalQuarantineProblematicMails_Disabled;
                ProblematicMailAdminSeverity = getTrapSeverity(s.InternalProblematicMailAdminNotification);

                ScanArchDisallowedFiles = (ScanArch && s.InternalScanDisallowedFilesInsideArchive != 0) ?
                                                getSettingsListAsString(s, s.InternalScanDisallowedFilesInsideArchiveList, '\n') : null;
                ScanArchDisallowedFilesAction = s.InternalActionOnDisallowedFilesInsideArchives;

                // spam filtering
                SpamFiltering = false;
                HeuristicSpamAnaysis = false;
                SpamFilteringLevel = 9;
                // Internal snapshots carry no spam action table, so spamActions is null here.
                spamActions = null;
                addSpamXheaderFlag = false;
                addSpamXheaderSummary = false;
                modifySpamSubject = null;
                forwardSpamTo = null;
                spamMaxMailSize = 0;

                // trusted sender/recipients
                trustedSenders = getSettingsList(s, s.InternalMailTrustedSenders);
                trustedRecipients = getSettingsList(s, s.InternalMailTrustedRecipients);
                // safe sender/recipients
                safeSenders = null;
                // Safe and blocked lists are inbound-only; internal snapshots set them to null.
                safeRecipients = null;
                // blocked sender/recipients
                blockedSenders = null;
                blockedRecipients = null;

                // content filtering
                ContentFiltering = (s.InternalFilterContent != 0);
                ContentFilteringAction = s.InternalActionOnDisallowedContent;
                ContentFilteringAdminSeverity = getTrapSeverity(s.InternalContentFilterAdminNotification);
                getSettingsWarningTemplate(s, s.InternalContentFilterRecipientNotificationTemplate, defContentFilterWarnToRecipient, ref ContentFilteringWarnTextToRecipient, ref ContentFilteringWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.InternalContentFilterSenderNotificationTemplate, defContentFilterWarnToSender, ref ContentFilteringWarnTextToSender, ref ContentFilteringWarnSubjToSender);
                // Compiled only when ContentFiltering is on; the finalizer releases these handles.
                ContentFilteringText = ContentFiltering ? getCompiledContentFilterKeywords(s, s.InternalDisallowedKeywordsMessageText) : IntPtr.Zero;
                ContentFilteringSubj = ContentFiltering ? getCompiledContentFilterKeywords(s, s.InternalDisallowedKeywordsMessageSubject) : IntPtr.Zero;
                break;

            // Also handles any unrecognised enum value, giving it outbound behaviour.
            case FSMessageType.outboundMessage:
            default:
                // stripping
                AttStrip = (s.OutboundStripAttachments != 0);
                AttStripInclude = AttStrip ? getSettingsList(s, s.OutboundStripAttachmentsList) : null;
                AttStripExclude = AttStrip ? getSettingsList(s, s.OutboundStripAttachmentsExcludedList) : null;
                AttStripStopMessage = (s.OutboundActionOnDisallowedAttachments == Settings.OutboundActionOnDisallowedAttachments_Drop_Attachment
                                        ? false : true);
                AttStripQuarantine = s.OutboundQuarantineStrippedAttachments != Settings.OutboundQuarantineStrippedAttachments_Disabled;
                AttStripQuarantineExclude = AttStripQuarantine ? getSettingsList(s, s.OutboundStripAttachmentsQuarantineExcludedList) : null;
                getSettingsWarningTemplate(s, s.OutboundStripAttachmentsRecipientNotificationTemplate, defNotifToRecipient, ref AttStripWarnTextToRecipient, ref AttStripWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.OutboundStripAttachmentsSenderNotificationTemplate, defNotifToSender, ref AttStripWarnTextToSender, ref AttStripWarnSubjToSender);
                AttStripWarnExclude = getSettingsList(s, s.OutboundStripAttachmentsWithoutNotification);
                AttStripAdminSeverity = getTrapSeverity(s.OutboundStripAttachmentsAdminNotification);

                // antivirus
                AttScan = s.OutboundVirusScan != 0;
                AttScanHeuristic = s.OutboundVirusScanHeuristic != 0;
                AttScanInclude = AttScan ? getSettingsList(s, s.OutboundVirusScanAttachmentsList) : null;
                AttScanExclude = AttScan ? getSettingsList(s, s.OutboundVirusScanExcludedAttachmentsList) : null;
                AttScanDisinfect = s.OutboundVirusScanDisinfection != Settings.OutboundVirusScanDisinfection_Disabled;
                AttScanStopMessage = s.OutboundVirusScanActionOnInfection == Settings.OutboundVirusScanActionOnInfection_Drop_the_Whole_Message;
                AttScanQuarantine = s.OutboundVirusScanQuarantineInfected != Settings.OutboundVirusScanQuarantineInfected_Disabled;
                AttScanQuarantineExclude = AttScanQuarantine ? getSettingsList(s, s.OutboundVirusScanQuarantineExcludedList) : null;
                getSettingsWarningTemplate(s, s.OutboundVirusScanRecipientNotificationTemplate, defVirusWarnToRecipient, ref AttScanWarnTextToRecipient, ref AttScanWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.OutboundVirusScanSenderNotificationTemplate, defVirusWarnToSender, ref AttScanWarnTextToSender, ref AttScanWarnSubjToSender);
                AttScanWarnExclude = getSettingsList(s, s.OutboundVirusScanWithoutNotification);
                AttScanAdminSeverity = getTrapSeverity(s.OutboundVirusScanAdminNotification);

                GraywareScan = ((s.OutboundGraywareScan != 0) &&
                                (s.OutboundVirusScan != 0));
                GraywareAction = s.OutboundActionOnGrayware;
                GraywareExclude = GraywareScan ? getSettingsList(s, s.OutboundGraywareExclusionList) : null;
                GraywareAdminSeverity = getTrapSeverity(s.OutboundGraywareScanAdminNotification);
                GraywareQuarantine = s.OutboundQuarantineGrayware != 0;
                GraywareQuarantineExclude = GraywareQuarantine ? getSettingsList(s, s.OutboundGraywareQuarantineExcludedList) : null;
                GraywareWarnExclude = GraywareScan ? getSettingsList(s, s.OutboundGraywareScanWithoutNotification) : null;
                getSettingsWarningTemplate(s, s.OutboundGraywareScanRecipientNotificationTemplate, defVirusWarnToRecipient, ref GraywareWarnTextToRecipient, ref GraywareWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.OutboundGraywareScanSenderNotificationTemplate, defVirusWarnToSender, ref GraywareWarnTextToSender, ref GraywareWarnSubjToSender);

                // scan attachments inside archives
                ScanArch = s.OutboundVirusScanInsideArchive != 0;
                ScanArchIncluded = ScanArch ? getSettingsListAsString(s, s.OutboundVirusScanInsideArchiveList, '\n') : null;
                ScanArchExcluded = ScanArch ? getSettingsListAsString(s, s.OutboundVirusScanInsideArchiveExcludedList, '\n') : null;
                ScanArchMaxNestedLevel = s.OutboundMaxArchiveNestedLevel;
                ScanArchMaxNestedLevelAction = s.OutboundActionOnArchivesExceededNestLevels;
                ScanArchPassProtectedAction = s.OutboundActionOnPwdProtectedArchives;
                ScanArchQuarantine = s.OutboundQuarantineDroppedArchives != Settings.OutboundQuarantineDroppedArchives_Disabled;
                ScanArchAdminSeverity = getTrapSeverity(s.OutboundProblematicArchiveAdminNotification);

                // scan inside message
                ProactiveVirusDetection = s.OutboundProactiveVirusThreatDetection != Settings.OutboundQuarantineDroppedArchives_Disabled;
                FileTypeRecognition = s.OutboundUseFileTypeRecognition != Settings.OutboundUseFileTypeRecognition_Disabled;
                MailformedMailAction = s.OutboundActionOnMalformedMails;
                MaxNestedMessagesLevel = s.OutboundMaxMailNestedLevel;
                MaxNestedMessagesAction = s.OutboundActionOnMailsExceededNestLevels;
                QuarantineProblematicMails = s.OutboundQuarantineProblematicMails != Settings.OutboundQuarantineProblematicMails_Disabled;
                ProblematicMailAdminSeverity = getTrapSeverity(s.OutboundProblematicMailAdminNotification);

                ScanArchDisallowedFiles = (ScanArch && s.OutboundScanDisallowedFilesInsideArchive != 0) ?
                                                getSettingsListAsString(s, s.OutboundScanDisallowedFilesInsideArchiveList, '\n') : null;
                ScanArchDisallowedFilesAction = s.OutboundActionOnDisallowedFilesInsideArchives;

                // spam filtering
                SpamFiltering = false;
                HeuristicSpamAnaysis = false;
                SpamFilteringLevel = 9;
                // Outbound snapshots also carry no spam action table.
                spamActions = null;
                addSpamXheaderFlag = false;
                addSpamXheaderSummary = false;
                modifySpamSubject = null;
                forwardSpamTo = null;
                spamMaxMailSize = 0;

                // trusted sender/recipients
                trustedSenders = getSettingsList(s, s.OutboundMailTrustedSenders);
                trustedRecipients = getSettingsList(s, s.OutboundMailTrustedRecipients);
                // safe sender/recipients
                safeSenders = null;
                // As with internal mail, the outbound safe and blocked lists are null.
                safeRecipients = null;
                // blocked sender/recipients
                blockedSenders = null;
                blockedRecipients = null;

                // content filtering
                ContentFiltering = (s.OutboundFilterContent != 0);
                ContentFilteringAction = s.OutboundActionOnDisallowedContent;
                ContentFilteringAdminSeverity = getTrapSeverity(s.OutboundContentFilterAdminNotification);
                getSettingsWarningTemplate(s, s.OutboundContentFilterRecipientNotificationTemplate, defContentFilterWarnToRecipient, ref ContentFilteringWarnTextToRecipient, ref ContentFilteringWarnSubjToRecipient);
                getSettingsWarningTemplate(s, s.OutboundContentFilterSenderNotificationTemplate, defContentFilterWarnToSender, ref ContentFilteringWarnTextToSender, ref ContentFilteringWarnSubjToSender);
                // Compiled only when content filtering is on; the finalizer releases these
                // handles.
                ContentFilteringText = ContentFiltering ? getCompiledContentFilterKeywords(s, s.OutboundDisallowedKeywordsMessageText) : IntPtr.Zero;
                ContentFilteringSubj = ContentFiltering ? getCompiledContentFilterKeywords(s, s.OutboundDisallowedKeywordsMessageSubject) : IntPtr.Zero;

                // add disclaimer (outbound only)
                AddDisclaimer = ((s.OutboundAddDisclaimer == Settings.OutboundAddDisclaimer_Yes) &&
                                 (!string.IsNullOrEmpty(s.OutboundDisclaimerText)));
                // Set only when AddDisclaimer passed both checks: the option is Yes and the text
                // is non-empty.
                DisclaimerText = AddDisclaimer ? s.OutboundDisclaimerText : null;
                break;
            }
            // warning template for quarantined messages
            getSettingsWarningTemplate(s, defNotifToRecipient, null, ref SecurityWarnTextToRecipient, ref SecurityWarnSubjToRecipient);
            // Here the default names are the template names themselves and no fallback is given.
            // If such a template is missing or inactive, the security warning text and subject
            // remain "".
            getSettingsWarningTemplate(s, defNotifToSender, null, ref SecurityWarnTextToSender, ref SecurityWarnSubjToSender);

            // temp folder
            string tmpt_fld = null, fld_loc = null;
            // A non-empty working directory is used as given, or resolved relative to the assembly
            // folder when it starts with ".\". Otherwise the folder defaults to "temp" next to the
            // assembly.
            if (!string.IsNullOrEmpty(s.SCIPWorkingDirectory))
            {
                string ss = s.SCIPWorkingDirectory;
                // For example, ".\work" with the assembly at X\bin\a.dll becomes X\bin\work. Other
                // relative forms are kept as written.
                if (ss.StartsWith(@".\"))
                {
                    ss = ss.Remove(0, 2);
                    tmpt_fld = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Cutting after the last separator keeps the trailing separator: X\bin\a.dll
                    // becomes X\bin\, so appending the remainder needs no extra separator.
                    tmpt_fld = tmpt_fld.Remove(tmpt_fld.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                    tmpt_fld += ss;
                }
                else { tmpt_fld = ss; }
            }
            else
            {
                // With no working directory configured, the same cut yields X\bin\ and the result
                // is X\bin\temp.
                fld_loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                fld_loc = fld_loc.Remove(fld_loc.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                tmpt_fld = fld_loc + @"temp";
            }
            // The path is only computed here; nothing in this class creates the folder or checks
            // that it exists.
            tempFolder = tmpt_fld;
        }

        // =================== extract current settings ===================
        private static volatile ScanSettings m_inboundScanSettings = null;
        /// <summary>
        /// There is one cache slot per direction. The slots are volatile, so a snapshot built or
        /// cleared on one thread is seen by readers on others.
        /// </summary>
        private static volatile ScanSettings m_outboundScanSettings = null;
        private static volatile ScanSettings m_internalScanSettings = null;
        /// <summary>
        /// Returns the cached snapshot for the direction or builds it on first use. It returns
        /// null, caching nothing, when the daemon settings are unavailable or the constructor
        /// throws, so the next call tries again.
        /// </summary>
        public static ScanSettings getScanSettings(FSMessageType mtype)
        {
            ScanSettings ss = null;

            switch (mtype)
            {
            case FSMessageType.outboundMessage: ss = m_outboundScanSettings; break;
            case FSMessageType.internalMessage: ss = m_internalScanSettings; break;
            case FSMessageType.inboundMessage:
            // Unrecognised types share the inbound slot.
            default: ss = m_inboundScanSettings; break;
            }
            // Fast path: an existing snapshot is returned without reading configuration.
            if (ss != null) return ss;

            Settings s = null; // use config settings
            // Any exception from the daemon is swallowed and treated as "no settings", which leads
            // to a null result.
            try { s = SYNETRADaemon.getSettings(); }
            catch (Exception) { s = null; }
            if (s == null) return null;

            // Constructor failures, including a null-settings ArgumentException, are swallowed so
            // that a bad configuration yields null instead of an exception.
            try { ss = new ScanSettings(s, mtype); }
            catch (Exception) { ss = null; }
            // Only a successfully built snapshot is stored, in the slot chosen by the same mapping
            // as the lookup above.
            if (ss != null)
            {
                switch (mtype)
                {
                case FSMessageType.outboundMessage: m_outboundScanSettings = ss; break;
                case FSMessageType.internalMessage: m_internalScanSettings = ss; break;
                case FSMessageType.inboundMessage:
                default: m_inboundScanSettings = ss; break;
                }
            }
            return ss;
        }

        /// <summary>
        /// Clears all three slots so the next getScanSettings call rebuilds from current
        /// configuration. Snapshots already handed out stay usable until they are collected.
        /// </summary>
        public static void resetScanSettingsCache()
        {
            m_inboundScanSettings = m_outboundScanSettings = m_internalScanSettings = null;
        }

        /// <summary>
        /// Returns false at once when content filtering is off. Otherwise it checks the body and
        /// then the subject, stopping at the first match. bannedBody is true only for a body match,
        /// and banningReason carries the trimmed native description of the match, or null.
        /// </summary>
        public bool ContentFilteringMatch(string text, string subject, out bool bannedBody, out string banningReason)
        {
            banningReason = null;
            if (ContentFiltering)
            {
                // The body is checked first, so a message matching in both places is reported as a
                // body match and the subject is not examined.
                if (ContentFilteringText != IntPtr.Zero && !string.IsNullOrEmpty(text) &&
                    ContentFiltering_MatchWithResult(ContentFilteringText, text, out banningReason))
                {
                    bannedBody = true;
                    return true;
                }
                // The subject is reached only when the body did not match. banningReason is reset
                // to null by the failed body call before this one can set it.
                if (ContentFilteringSubj != IntPtr.Zero && !string.IsNullOrEmpty(subject) &&
                    ContentFiltering_MatchWithResult(ContentFilteringSubj, subject, out banningReason))
                {
                    bannedBody = false;
                    return true;
                }
            }
            // Reached when filtering is off, both handles are zero, the inputs are empty or
            // neither matched.
            bannedBody = false;
            return false;
        }

        /// <summary>
        /// An empty address or an absent list gives false without calling Match.
        /// </summary>
        public bool IsTrustedSender(string address)
        {
            return (String.IsNullOrEmpty(address) || (trustedSenders == null)) ? false :
                trustedSenders.Match(address, false);
        }

        /// <summary>
        /// Same rule as IsTrustedSender, applied to the trusted recipient list.
        /// </summary>
        internal bool IsTrustedRecipient(string address)
        {
            return (String.IsNullOrEmpty(address) || (trustedRecipients == null)) ? false :
                trustedRecipients.Match(address, false);
        }

        /// <summary>
        /// Returns 0 when the list is null; the list is built with the snapshot and not modified by
        /// this class.
        /// </summary>
        internal int TrustedSendersCount()
        {
            return (trustedSenders != null) ? trustedSenders.Count : 0;
        }

        internal int TrustedRecipientsCount()
        {
            return (trustedRecipients != null) ? trustedRecipients.Count : 0;
        }

        #region configlist
        /// <summary>
        /// Finds the active list whose name matches list_name, ignoring case, and wraps its
        /// newline-separated filter in a MatchList. When the name is null, the table is absent or
        /// no active list matches, it returns an empty MatchList instead of null.
        /// </summary>
        private static fsAntiVirus.MatchList getSettingsList(Settings s, string list_name)
        {
            fsAntiVirus.MatchList list = null;
            try
            {
                // Created first so that every early return and every swallowed exception still
                // hands back a usable empty list.
                list = new fsAntiVirus.MatchList();  // just empty list
                if ((s == null) || (list_name == null)) return list;
                xFileListsTable[] lists = s.FileListsTable;
                if (lists == null) return list;
                foreach (xFileListsTable l in lists)
                {
                    if ((l.FileListActive != 0) &&
                        (l.FileListName != null))
                    {
                        // The first active list with a matching name wins, and inactive lists with
                        // the same name are skipped.
                        if (String.Compare(l.FileListName, list_name, true) == 0)
                        {
                            // A list typed as keywords becomes lt_keywords; any other type is
                            // treated as a file list.
                            list = new fsAntiVirus.MatchList(l.FileListName, l.FileListFilter, '\n',
                                        (l.FileListType == Settings.FileListType_Keywords) ?
                                        fsAntiVirus.MatchList.ListType.lt_keywords :
                                        fsAntiVirus.MatchList.ListType.lt_files);
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }
            // If the MatchList constructor inside the loop throws, the earlier empty list is
            // returned.
            return list;

        }

        /// <summary>
        /// Returns the named list joined with separator, or "" when the list is missing or
        /// conversion throws. It never returns null.
        /// </summary>
        private static string getSettingsListAsString(Settings s, string list_name, char separator)
        {
            try
            {
                fsAntiVirus.MatchList list = getSettingsList(s, list_name);
                // getSettingsList normally returns an empty list rather than null, so this guard
                // covers only a failed construction.
                if (list == null) return "";
                return list.ToString(separator);
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Fills warning_text and warning_subj from the active template named template_name. If
        /// that template is missing or inactive, it falls back to def_template_name; both names are
        /// compared ignoring case.
        /// </summary>
        private static void getSettingsWarningTemplate(Settings s, string template_name, string def_template_name,
                                                        ref string warning_text, ref string warning_subj)
        {
            // The outputs are reset before any lookup, so every failure path leaves both as ""
            // rather than their previous values.
            warning_text = "";
            warning_subj = "";

            try
            {
                // An empty template name returns immediately without trying the default.
                if (string.IsNullOrEmpty(template_name)) return;
                xMessageTemplatesTable[] templates = s.MessageTemplatesTable;
                if (templates == null) return;
                bool use_default = !string.IsNullOrEmpty(def_template_name);
                xMessageTemplatesTable def_template = null;
                xMessageTemplatesTable template = null;
                foreach (xMessageTemplatesTable t in templates)
                {
                    if (t.MessageTemplateName != null)
                    {
                        // The default template is accepted even when inactive. If several entries
                        // share the default name, the last one seen before the loop stops is used.
                        if (use_default && (String.Compare(t.MessageTemplateName, def_template_name, true) == 0))
                        {
                            def_template = t;
                        }
                        // Stops at the first active template with the configured name; entries
                        // after it are not scanned.
                        if ((t.MessageTemplateActive != 0) &&
                            (String.Compare(t.MessageTemplateName, template_name, true) == 0))
                        {
                            template = t;
                            break;
                        }
                    }
                }
                // The default is used only when no active configured template was found. If
                // neither exists, both outputs stay "".
                if (template == null) template = def_template;
                if (template != null)
                {
                    // A null body or subject in the chosen template leaves that output as "".
                    if (template.MessageTemplateBody != null) warning_text = template.MessageTemplateBody;
                    if (template.MessageTemplateSubject != null) warning_subj = template.MessageTemplateSubject;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Compiles the named keyword list into a native handle. It returns IntPtr.Zero when the
        /// settings or name are missing or the list has no filter entries, and the caller owns any
        /// non-zero handle.
        /// </summary>
        private static IntPtr getCompiledContentFilterKeywords(Settings s, string list_name)
        {
            IntPtr keywords = IntPtr.Zero;

            if (s != null && !string.IsNullOrEmpty(list_name))
            {
                const char separator = '\n';
                fsAntiVirus.MatchList list = getSettingsList(s, list_name);
                // Checking Filter.Count avoids compiling an empty string; ContentFiltering_Compile
                // would also return Zero for that case.
                if (list != null && list.Filter.Count > 0)
                {
                    string strKeywords = list.ToString(separator);
                    keywords = ContentFiltering_Compile(strKeywords, separator);
                }
            }
            
            return keywords;
        }

        #endregion

        /// <summary>
        /// Maps configuration levels 1..5 to increasing report severities. For example, 3 gives
        /// REPORT_ERR, while 0, negative numbers or 6 give REPORT_NONE.
        /// </summary>
        private static FSTrapSeverity getTrapSeverity(int iSeverity)
        {
            switch (iSeverity)
            {
            case 5:
                return FSTrapSeverity.REPORT_SECR;
            case 4:
                return FSTrapSeverity.REPORT_FERR;
            case 3:
                return FSTrapSeverity.REPORT_ERR;
            case 2:
                return FSTrapSeverity.REPORT_WARN;
            case 1:
                return FSTrapSeverity.REPORT_INFO;
            default:
                return FSTrapSeverity.REPORT_NONE;
            }
        }

        #region Native Code intermediation

        /// <summary>
        /// Skips the native call and returns IntPtr.Zero for an empty keyword string, tracing the
        /// call and the resulting handle.
        /// </summary>
        private static IntPtr ContentFiltering_Compile(String strKeywords, char cSeparator)
        {
            IntPtr IntPtr = IntPtr.Zero;
            fsAntiVirus.FSTrace.Trace(fsAntiVirus.FSTrace.SEVR_INFO, "ContentFiltering_Compile()");

            if (!string.IsNullOrEmpty(strKeywords)) 
                IntPtr = intlContentFiltering_Compile(strKeywords, cSeparator);

            fsAntiVirus.FSTrace.Trace(fsAntiVirus.FSTrace.SEVR_INFO, "result : {0}", IntPtr);
            return IntPtr;
        }
        /// <summary>
        /// Traces and releases a handle. The finalizer calls this only for non-zero handles.
        /// </summary>
        private static void ContentFiltering_Release(IntPtr compiledKeywords)
        {
            fsAntiVirus.FSTrace.Trace(fsAntiVirus.FSTrace.SEVR_INFO, "ContentFiltering_Release({0})", compiledKeywords);
            intlContentFiltering_Release(compiledKeywords);
        }

        /// <summary>
        /// An empty text returns false without calling native code. Otherwise the native matcher
        /// receives the text and its length in UTF-16 units.
        /// </summary>
        private static Boolean ContentFiltering_Match(IntPtr compiledKeywords, String text)
        {
            Boolean result = false;
            fsAntiVirus.FSTrace.Trace(fsAntiVirus.FSTrace.SEVR_INFO, "ContentFiltering_Match({0},...)", compiledKeywords);

            if (!string.IsNullOrEmpty(text))
                result = intlContentFiltering_Match(compiledKeywords, text, text.Length);

            fsAntiVirus.FSTrace.Trace(fsAntiVirus.FSTrace.SEVR_INFO, "result : {0}", result);
            return result;
        }

        /// <summary>
        /// Returns whether the text matched. banningReason is null unless a match occurred, and an
        /// empty text never reaches native code.
        /// </summary>
        private static Boolean ContentFiltering_MatchWithResult(IntPtr compiledKeywords, String text, out string banningReason)
        {
            Boolean result = false;
            banningReason = null;

            fsAntiVirus.FSTrace.Trace(fsAntiVirus.FSTrace.SEVR_INFO, "ContentFiltering_MatchWithResult({0},...)", compiledKeywords);

            if (!string.IsNullOrEmpty(text))
            {
                // Capacity and maximum capacity are both 256, so the native side is told it may
                // write at most 256 characters of match description.
                System.Text.StringBuilder resBuffer = new System.Text.StringBuilder(256, 256);
                result = intlContentFiltering_MatchWithResult(compiledKeywords, text, text.Length, resBuffer, (uint)resBuffer.Capacity);
                // The native description is trimmed so callers receive the reason without
                // surrounding whitespace.
                if (result) banningReason = resBuffer.ToString().Trim(); // make sure to remove trailing spaces
            }

            return result;
        }
        #endregion
    }
}
