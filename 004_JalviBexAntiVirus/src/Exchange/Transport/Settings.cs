/*
 * Holds the whole configuration of the mail-scanning transport component as one serializable
 * object. Public static int fields give each setting's numeric codes and its allowed Min/Max
 * bounds, and instance properties carry the chosen values, each backed by a private field whose
 * initializer sets the default. The settings form a general block, a quarantine block, a
 * sample-submission block and a scanner-connection block, followed by three nearly identical
 * blocks for inbound, outbound and internal mail. Every getter and setter only reads or writes its
 * backing field, so nothing here checks a value against its code table or range. The static tables
 * and the defaults are linked only by number, so changing a code means re-checking every default
 * and every reader that compares against it.
 */
using System;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    /// <summary>
    /// With [Serializable], formatter-based serialization writes and restores the private instance
    /// fields below. The static code and range fields are not instance state and are never part of
    /// a serialized object. Formatters such as BinaryFormatter rebuild an object without running
    /// its constructor or field initializers, so the defaults written at the declarations apply
    /// only to objects created with new. Renaming or retyping a private field changes the
    /// serialized shape of the class.
    /// </summary>
    [Serializable()]
    public class Settings
    {
        /// <summary>
        /// Codes for whether a file list is active: 0 off, 1 on. This table and every other one in
        /// the class are public static fields, not const or readonly. Any code can overwrite them
        /// at run time, and they cannot be used as constant case labels in a switch, so comparisons
        /// against them are done with ordinary equality tests.
        /// </summary>
        public static int FileListActive_Disabled = 0;
        public static int FileListActive_Enabled = 1;

        /// <summary>
        /// Kinds of file list, numbered 0 to 2 for keywords, file-name patterns and e-mail
        /// addresses. Only the number is kept in an int setting, so renumbering an existing kind
        /// changes the meaning of any value already stored; a new kind can take the next free
        /// number, 3, without disturbing the others.
        /// </summary>
        public static int FileListType_Keywords = 0;
        public static int FileListType_File_patterns = 1;
        public static int FileListType_Email_addresses = 2;
        /// <summary>
        /// Result code for content that cannot be scanned, taken from the scanner client's
        /// SRC_FAILURE enum member and cast to int so it can be compared with plain int result
        /// codes. Unlike the other tables, its number is not written here: it is fixed when the
        /// type's static fields are first initialized and follows whatever value the enum assigns
        /// to that member.
        /// </summary>
        public static int CantScanResult = (int)JalviBex.Scip.Client.FScipScanResultCode.SRC_FAILURE;


        //MessageTemplateActive
        public static int MessageTemplateActive_Disabled = 0;
        /// <summary>
        /// Message template on/off codes, 0 disabled and 1 enabled. Every Disabled/Enabled pair in
        /// this class uses the same 0 and 1 values, including the SCIP pair that lists Enabled
        /// first.
        /// </summary>
        public static int MessageTemplateActive_Enabled = 1;


        //GlobalRetentionPeriod
        public static int GlobalRetentionPeriod_Min = 360000;
        /// <summary>
        /// Allowed range for the global retention period, in milliseconds as the default's comment
        /// states. The minimum of 360000 ms is 6 minutes. The maximum equals int.MaxValue, the
        /// largest value the int field can hold, which is about 24.8 days in milliseconds. The
        /// default of 259200000 ms lies inside this range.
        /// </summary>
        public static int GlobalRetentionPeriod_Max = 2147483647;


        //GlobalCleanupInterval
        public static int GlobalCleanupInterval_Min = 30000;
        /// <summary>
        /// Allowed range for the global cleanup interval in milliseconds: 30000 ms is 30 seconds,
        /// and 259200000 ms is 72 hours, the same figure as the default retention period. The
        /// 360000 ms default (6 minutes) sits near the low end of the range.
        /// </summary>
        public static int GlobalCleanupInterval_Max = 259200000;


        //QCEActive
        public static int QCEActive_Disabled = 0;
        public static int QCEActive_Enabled = 1;


        //QCECategory
        public static int QCECategory_Infected = 200;
        /// <summary>
        /// Category codes for QCE entries, spaced by hundreds, with 410 placed just after 400. They
        /// are plain ints, and nothing in this class rejects a stored category outside this set; a
        /// new category needs a number not already taken. The default sample-submission text
        /// further down begins with 200, the same value as QCECategory_Infected.
        /// </summary>
        public static int QCECategory_Suspicious = 300;
        public static int QCECategory_Disallowed = 400;
        public static int QCECategory_Banned = 410;
        public static int QCECategory_Spam = 500;
        /// <summary>
        /// ScanFailure is declared last but has the lowest number, 100, so declaration order is not
        /// numeric order. Code that needs the categories in sequence must sort them by value, not
        /// by where they appear here.
        /// </summary>
        public static int QCECategory_ScanFailure = 100;
        public static int QCECategory_Unsafe = 600;
        public static int QCECategory_Grayware = 700;


        //QCERetentionPeriod
        public static int QCERetentionPeriod_Min = 360000;
        /// <summary>
        /// Retention bounds for QCE entries, numerically equal to the global retention bounds:
        /// 360000 ms (6 minutes) up to int.MaxValue ms. The two pairs are separate fields, so
        /// changing one leaves the other as it was.
        /// </summary>
        public static int QCERetentionPeriod_Max = 2147483647;


        //QCECleanupInterval
        public static int QCECleanupInterval_Min = 30000;
        /// <summary>
        /// Cleanup interval bounds for QCE entries, again equal to the global pair: 30000 ms (30
        /// seconds) to 259200000 ms (72 hours). Like the retention pair, these are independent
        /// fields.
        /// </summary>
        public static int QCECleanupInterval_Max = 259200000;


        //QuarantineSizeThreshold
        public static int QuarantineSizeThreshold_Min = 0;
        /// <summary>
        /// Quarantine size threshold range. The default field's comment gives the unit as
        /// megabytes, so the range runs from 0 to 10240 MB, which is 10 GB at 1024 MB per GB. The
        /// default of 200 lies inside it.
        /// </summary>
        public static int QuarantineSizeThreshold_Max = 10240;


        //QuarantinedItemsThreshold
        public static int QuarantinedItemsThreshold_Min = 0;
        /// <summary>
        /// Quarantined item count range, from 0 up to int.MaxValue. The default of 100000 items
        /// lies inside it, and a value of 0 is allowed by the range.
        /// </summary>
        public static int QuarantinedItemsThreshold_Max = 2147483647;


        //NotifyWhenQuarantineThresholdIsReached
        public static int NotifyWhenQuarantineThresholdIsReached_Send_Informational_Alert = 1;
        /// <summary>
        /// Alert levels sent when a quarantine threshold is reached, numbered 1 to 5 with no 0, so
        /// this setting has no off code of its own. The per-step admin-notification tables reuse
        /// the same numbers for the levels they offer (1 informational, 2 warning, 5 security) and
        /// add 0 for no alerts, leaving 3 and 4 out. The default of 3 selects Send_Error_Alert.
        /// </summary>
        public static int NotifyWhenQuarantineThresholdIsReached_Send_Warning_Alert = 2;
        public static int NotifyWhenQuarantineThresholdIsReached_Send_Error_Alert = 3;
        public static int NotifyWhenQuarantineThresholdIsReached_Send_Fatal_Error_Alert = 4;
        public static int NotifyWhenQuarantineThresholdIsReached_Send_Security_Alert = 5;


        //AutomaticallyProcessUnsafeMessages
        public static int AutomaticallyProcessUnsafeMessages_Disabled = 0;
        /// <summary>
        /// Choices for how often unsafe messages are reprocessed, written as hours times 60, so the
        /// unit is minutes: 1*60 = 60, 4*60 = 240, 8*60 = 480, 24*60 = 1440, 48*60 = 2880 and 72*60
        /// = 4320. A value of 0 turns the feature off. The default field uses the same expression 8
        /// * 60, matching Every_8_hours; a default written as any other number would match none of
        /// these choices.
        /// </summary>
        public static int AutomaticallyProcessUnsafeMessages_Every_1_hour = 1*60;
        public static int AutomaticallyProcessUnsafeMessages_Every_4_hours = 4*60;
        public static int AutomaticallyProcessUnsafeMessages_Every_8_hours = 8*60;
        public static int AutomaticallyProcessUnsafeMessages_Every_12_hours = 12*60;
        public static int AutomaticallyProcessUnsafeMessages_Every_1_day = 24*60;
        public static int AutomaticallyProcessUnsafeMessages_Every_2_days = 48*60;
        public static int AutomaticallyProcessUnsafeMessages_Every_3_days = 72*60;


        //MaxAttemptsProcessUnsafeMessages
        public static int MaxAttemptsProcessUnsafeMessages_Min = 1;
        /// <summary>
        /// Attempt count bounds for reprocessing unsafe messages, 1 to 10; the default of 3 is
        /// inside. There is no 0 here, so the only off code for reprocessing is the interval's
        /// Disabled value of 0.
        /// </summary>
        public static int MaxAttemptsProcessUnsafeMessages_Max = 10;


        //FinalActionOnUnsafeMessages
        public static int FinalActionOnUnsafeMessages_Leave_in_Quarantine = 1;
        /// <summary>
        /// What becomes of an unsafe message once its attempts run out: 1 leaves it in quarantine,
        /// 2 releases it to its intended recipients. Numbering starts at 1, so 0 matches neither
        /// choice. The default is 1.
        /// </summary>
        public static int FinalActionOnUnsafeMessages_Release_to_Intended_Recipients = 2;


        //QuarantineLogRotateInterval
        public static int QuarantineLogRotateInterval_Min = 360000;
        /// <summary>
        /// Log rotation interval bounds in milliseconds, the same 360000 ms (6 minutes) to
        /// int.MaxValue span as the retention periods. The default of 8640000 ms works out to 8640
        /// seconds, or 144 minutes (2.4 hours), well inside the range.
        /// </summary>
        public static int QuarantineLogRotateInterval_Max = 2147483647;


        //NumRotatedQuarantineLogs
        public static int NumRotatedQuarantineLogs_Min = 1;
        /// <summary>
        /// Number of rotated quarantine logs kept, from 1 to 365; the default is 8. A value of 0
        /// falls outside this range.
        /// </summary>
        public static int NumRotatedQuarantineLogs_Max = 365;


        //AutomaticSampleSubmission
        public static int AutomaticSampleSubmission_Disabled = 0;
        public static int AutomaticSampleSubmission_Enabled = 1;


        //SampleSubmissionMaxAttempts
        public static int SampleSubmissionMaxAttempts_Min = 1;
        /// <summary>
        /// Submission retry bounds, 1 to 10 attempts, the same span as
        /// MaxAttemptsProcessUnsafeMessages, though the two are separate fields. The default is 3.
        /// </summary>
        public static int SampleSubmissionMaxAttempts_Max = 10;


        //SampleSubmissionResendInterval
        public static int SampleSubmissionResendInterval_Min = 30000;
        /// <summary>
        /// Resend interval bounds in milliseconds: 30000 ms (30 seconds) to 360000 ms (6 minutes).
        /// The 90000 default lies inside, one minute above the minimum.
        /// </summary>
        public static int SampleSubmissionResendInterval_Max = 360000;


        //SampleSubmissionConnectionTimeout
        public static int SampleSubmissionConnectionTimeout_Min = 500;
        /// <summary>
        /// Connection timeout bounds for sample submission, 500 to 30000; the default of 1000 lies
        /// inside. No unit is stated for this timeout or for the send timeout that follows.
        /// </summary>
        public static int SampleSubmissionConnectionTimeout_Max = 30000;


        //SampleSubmissionSendTimeout
        public static int SampleSubmissionSendTimeout_Min = 500;
        /// <summary>
        /// Send timeout bounds, also 500 to 30000. The default of 500 sits exactly on the minimum,
        /// so raising the minimum without also raising the default would leave the default out of
        /// range.
        /// </summary>
        public static int SampleSubmissionSendTimeout_Max = 30000;


        //ContentScannerServerPort
        public static int ContentScannerServerPort_Min = 1;
        /// <summary>
        /// Port range 1 to 65535, the span of valid non-zero port numbers; 0 is excluded because it
        /// does not name a fixed port. The default of 18971 lies inside.
        /// </summary>
        public static int ContentScannerServerPort_Max = 65535;


        //SCIPLocalInteractionMode
        public static int SCIPLocalInteractionMode_Enabled = 1;
        public static int SCIPLocalInteractionMode_Disabled = 0;


        //SCIPConnectionTimeout
        public static int SCIPConnectionTimeout_Min = 600; // Timeout as sec for writing/reading data to contentscanserver
        /// <summary>
        /// Bounds in seconds, per the comment on the minimum: 600 s is 10 minutes and 3600 s is one
        /// hour. The default of 900 s, 15 minutes, lies between them. Most other intervals in this
        /// class are in milliseconds, so a value copied from one of those settings would be far
        /// outside this range.
        /// </summary>
        public static int SCIPConnectionTimeout_Max = 3600;



        //InboundStripAttachments
        public static int InboundStripAttachments_Disabled = 0;
        /// <summary>
        /// Inbound strip-attachments switch. From here on, each inbound, outbound and internal
        /// setting with a fixed set of values has its own Disabled/Enabled or action table, and the
        /// three directions give the same numbers to the same names.
        /// </summary>
        public static int InboundStripAttachments_Enabled = 1;


        //InboundActionOnDisallowedAttachments
        public static int InboundActionOnDisallowedAttachments_Drop_Attachment = 0;
        /// <summary>
        /// Action on disallowed attachments: 0 drops only the attachment, 1 drops the whole
        /// message. The same words carry different numbers in other settings (the virus action uses
        /// 1 and 2, the grayware action 2 and 3), so a code can only be read against its own
        /// setting's table.
        /// </summary>
        public static int InboundActionOnDisallowedAttachments_Drop_the_Whole_Message = 1;


        //InboundQuarantineStrippedAttachments
        public static int InboundQuarantineStrippedAttachments_Disabled = 0;
        public static int InboundQuarantineStrippedAttachments_Enabled = 1;


        //InboundStripAttachmentsAdminNotification
        public static int InboundStripAttachmentsAdminNotification_No_Alerts = 0;
        /// <summary>
        /// Admin notification levels: 0 no alerts, 1 informational, 2 warning, 5 security. The jump
        /// from 2 to 5 keeps these numbers in step with the 1-to-5 alert scale of
        /// NotifyWhenQuarantineThresholdIsReached, so 3 and 4 are not choices for this setting.
        /// Every AdminNotification table in the class uses exactly these four values.
        /// </summary>
        public static int InboundStripAttachmentsAdminNotification_Informational = 1;
        public static int InboundStripAttachmentsAdminNotification_Warning = 2;
        public static int InboundStripAttachmentsAdminNotification_Security = 5;


        //InboundVirusScan
        public static int InboundVirusScan_Disabled = 0;
        public static int InboundVirusScan_Enabled = 1;


        //InboundVirusScanHeuristic
        public static int InboundVirusScanHeuristic_Disabled = 0;
        public static int InboundVirusScanHeuristic_Enabled = 1;


        //InboundVirusScanSandbox
        public static int InboundVirusScanSandbox_Disabled = 0;
        public static int InboundVirusScanSandbox_Enabled = 1;


        //InboundVirusScanDisinfection
        public static int InboundVirusScanDisinfection_Disabled = 0;
        public static int InboundVirusScanDisinfection_Enabled = 1;


        //InboundVirusScanActionOnInfection
        public static int InboundVirusScanActionOnInfection_Drop_Attachment = 1;
        /// <summary>
        /// Action on an infected item: 1 drops the attachment, 2 drops the whole message. There is
        /// no 0 code, unlike the disallowed-attachment action, where 0 means drop the attachment.
        /// The inbound default is 1.
        /// </summary>
        public static int InboundVirusScanActionOnInfection_Drop_the_Whole_Message = 2;


        //InboundVirusScanQuarantineInfected
        public static int InboundVirusScanQuarantineInfected_Disabled = 0;
        public static int InboundVirusScanQuarantineInfected_Enabled = 1;


        //InboundVirusScanAdminNotification
        public static int InboundVirusScanAdminNotification_No_Alerts = 0;
        public static int InboundVirusScanAdminNotification_Informational = 1;
        public static int InboundVirusScanAdminNotification_Warning = 2;
        public static int InboundVirusScanAdminNotification_Security = 5;


        //InboundVirusScanInsideArchive
        public static int InboundVirusScanInsideArchive_Disabled = 0;
        public static int InboundVirusScanInsideArchive_Enabled = 1;


        //InboundActionOnArchivesExceededNestLevels
        public static int InboundActionOnArchivesExceededNestLevels_Pass_through = 0;
        /// <summary>
        /// Action for archives nested past the allowed depth: 0 lets them through, 1 drops the
        /// archive, 2 drops the whole message. The depth value is kept separately in
        /// InboundMaxArchiveNestedLevel, whose default is 3.
        /// </summary>
        public static int InboundActionOnArchivesExceededNestLevels_Drop_Archive = 1;
        public static int InboundActionOnArchivesExceededNestLevels_Drop_the_Whole_Message = 2;


        //InboundActionOnPwdProtectedArchives
        public static int InboundActionOnPwdProtectedArchives_Pass_through = 0;
        /// <summary>
        /// Password-protected archives use the same 0/1/2 scale: pass through, drop the archive,
        /// drop the whole message. Inbound defaults to 1, outbound to 2 and internal to 0, so each
        /// direction starts from a different choice.
        /// </summary>
        public static int InboundActionOnPwdProtectedArchives_Drop_Archive = 1;
        public static int InboundActionOnPwdProtectedArchives_Drop_the_Whole_Message = 2;


        //InboundScanDisallowedFilesInsideArchive
        public static int InboundScanDisallowedFilesInsideArchive_Disabled = 0;
        public static int InboundScanDisallowedFilesInsideArchive_Enabled = 1;


        //InboundActionOnDisallowedFilesInsideArchives
        public static int InboundActionOnDisallowedFilesInsideArchives_Pass_through = 0;
        /// <summary>
        /// Same 0/1/2 scale for archives holding disallowed files. It sits beside the switch
        /// InboundScanDisallowedFilesInsideArchive, which defaults to 0 (disabled) in every
        /// direction, while this action defaults to 1 inbound.
        /// </summary>
        public static int InboundActionOnDisallowedFilesInsideArchives_Drop_Archive = 1;
        public static int InboundActionOnDisallowedFilesInsideArchives_Drop_the_Whole_Message = 2;


        //InboundQuarantineDroppedArchives
        public static int InboundQuarantineDroppedArchives_Disabled = 0;
        public static int InboundQuarantineDroppedArchives_Enabled = 1;


        //InboundProblematicArchiveAdminNotification
        public static int InboundProblematicArchiveAdminNotification_No_Alerts = 0;
        public static int InboundProblematicArchiveAdminNotification_Informational = 1;
        public static int InboundProblematicArchiveAdminNotification_Warning = 2;
        public static int InboundProblematicArchiveAdminNotification_Security = 5;


        //InboundProactiveVirusThreatDetection
        public static int InboundProactiveVirusThreatDetection_Disabled = 0;
        public static int InboundProactiveVirusThreatDetection_Enabled = 1;


        //InboundGraywareScan
        public static int InboundGraywareScan_Disabled = 0;
        public static int InboundGraywareScan_Enabled = 1;

        //InboundActionOnGrayware
        public static int InboundActionOnGrayware_Pass_Through = 0;
        /// <summary>
        /// Grayware actions are numbered 0, 2 and 3, skipping 1, so 1 is not a grayware action even
        /// though it is a valid code for most other actions. Drop_the_Whole_Message is 3 here but 2
        /// for the virus and archive actions. All three directions default to 2, dropping the
        /// attachment.
        /// </summary>
        public static int InboundActionOnGrayware_Drop_Attachment = 2;
        public static int InboundActionOnGrayware_Drop_the_Whole_Message = 3;


        //InboundQuarantineGrayware
        public static int InboundQuarantineGrayware_Disabled = 0;
        public static int InboundQuarantineGrayware_Enabled = 1;


        //InboundGraywareScanAdminNotification
        public static int InboundGraywareScanAdminNotification_No_Alerts = 0;
        public static int InboundGraywareScanAdminNotification_Informational = 1;
        public static int InboundGraywareScanAdminNotification_Warning = 2;
        public static int InboundGraywareScanAdminNotification_Security = 5;


        //InboundFilterContent
        public static int InboundFilterContent_Disabled = 0;
        public static int InboundFilterContent_Enabled = 1;


        //InboundActionOnDisallowedContent
        public static int InboundActionOnDisallowedContent_Report_only = 0;
        /// <summary>
        /// Disallowed content actions: 0 only reports, 1 drops the whole message, 2 quarantines.
        /// Here quarantine is an action code of its own, while for attachments, viruses and
        /// grayware it is a separate on/off setting. Every direction defaults to 2.
        /// </summary>
        public static int InboundActionOnDisallowedContent_Drop_the_Whole_Message = 1;
        public static int InboundActionOnDisallowedContent_Quarantine = 2;


        //InboundContentFilterAdminNotification
        public static int InboundContentFilterAdminNotification_No_Alerts = 0;
        public static int InboundContentFilterAdminNotification_Informational = 1;
        public static int InboundContentFilterAdminNotification_Warning = 2;
        public static int InboundContentFilterAdminNotification_Security = 5;


        //InboundSpamFiltering
        public static int InboundSpamFiltering_Disabled = 0;
        public static int InboundSpamFiltering_Enabled = 1;


        //InboundHeuristicSpamAnalysis
        public static int InboundHeuristicSpamAnalysis_Disabled = 0;
        public static int InboundHeuristicSpamAnalysis_Enabled = 1;


        //InboundSpamFilteringLevel
        public static int InboundSpamFilteringLevel_Min = 1;
        /// <summary>
        /// Spam filtering level range, 1 to 9, with a default of 5 in the middle. The
        /// confidence-level codes below span the same 1 to 9.
        /// </summary>
        public static int InboundSpamFilteringLevel_Max = 9;


        //InboundSpamConfidenceLevel
        public static int InboundSpamConfidenceLevel_1_or_more = 1;
        /// <summary>
        /// Nine confidence codes whose values equal the number in their names, so
        /// InboundSpamConfidenceLevel_5_or_more is 5. There is no 0 code, and nothing above 9.
        /// </summary>
        public static int InboundSpamConfidenceLevel_2_or_more = 2;
        public static int InboundSpamConfidenceLevel_3_or_more = 3;
        public static int InboundSpamConfidenceLevel_4_or_more = 4;
        public static int InboundSpamConfidenceLevel_5_or_more = 5;
        public static int InboundSpamConfidenceLevel_6_or_more = 6;
        public static int InboundSpamConfidenceLevel_7_or_more = 7;
        public static int InboundSpamConfidenceLevel_8_or_more = 8;
        public static int InboundSpamConfidenceLevel_9_or_more = 9;


        //InboundActionOnSpam
        public static int InboundActionOnSpam_Quarantine = 2;
        /// <summary>
        /// Action on spam: 2 quarantine, 3 forward, 4 delete, starting at 2 with no 0 or 1. Forward
        /// sits beside InboundForwardSpamToEmailAddress, which defaults to an empty string. No
        /// single int spam-action field is declared in the class, only the
        /// InboundActionOnSpamMessageTable array, which starts as null.
        /// </summary>
        public static int InboundActionOnSpam_Forward = 3;
        public static int InboundActionOnSpam_Delete = 4;


        //InboundAddXHeaderSpamFlag
        public static int InboundAddXHeaderSpamFlag_Disabled = 0;
        public static int InboundAddXHeaderSpamFlag_Enabled = 1;


        //InboundAddXHeaderSpamSummary
        public static int InboundAddXHeaderSpamSummary_Disabled = 0;
        public static int InboundAddXHeaderSpamSummary_Enabled = 1;


        //InboundModifySpamMessageSubject
        public static int InboundModifySpamMessageSubject_Disabled = 0;
        public static int InboundModifySpamMessageSubject_Enabled = 1;


        //InboundSpamFilterMaxMailSize
        public static int InboundSpamFilterMaxMailSize_Min = 1;
        /// <summary>
        /// Maximum mail size range for spam filtering, 1 to 2097152, which is 2 to the 21st power;
        /// the default of 200 lies inside. No unit is given.
        /// </summary>
        public static int InboundSpamFilterMaxMailSize_Max = 2097152;


        //InboundUseFileTypeRecognition
        public static int InboundUseFileTypeRecognition_Disabled = 0;
        public static int InboundUseFileTypeRecognition_Enabled = 1;


        //InboundActionOnMalformedMails
        public static int InboundActionOnMalformedMails_Drop_the_Whole_Message = 1;
        /// <summary>
        /// Malformed mail actions start at 1: 1 drops the whole message, 2 passes it through, 3
        /// passes it through and reports it. Inbound and outbound default to 1, internal to 3.
        /// </summary>
        public static int InboundActionOnMalformedMails_Pass_Through = 2;
        public static int InboundActionOnMalformedMails_Pass_Through_and_Report = 3;


        //InboundActionOnMailsExceededNestLevels
        public static int InboundActionOnMailsExceededNestLevels_Drop_the_Whole_Message = 1;
        /// <summary>
        /// Actions for mails nested past the allowed depth: 1 drops the whole message, 2 passes it
        /// through. Inbound and outbound default to 1, internal to 2. The depth value sits in the
        /// MaxMailNestedLevel fields, each defaulting to 3.
        /// </summary>
        public static int InboundActionOnMailsExceededNestLevels_Pass_Through = 2;


        //InboundQuarantineProblematicMails
        public static int InboundQuarantineProblematicMails_Disabled = 0;
        public static int InboundQuarantineProblematicMails_Enabled = 1;


        //InboundProblematicMailAdminNotification
        public static int InboundProblematicMailAdminNotification_No_Alerts = 0;
        public static int InboundProblematicMailAdminNotification_Informational = 1;
        public static int InboundProblematicMailAdminNotification_Warning = 2;
        public static int InboundProblematicMailAdminNotification_Security = 5;


        //OutboundStripAttachments
        public static int OutboundStripAttachments_Disabled = 0;
        /// <summary>
        /// The outbound tables repeat the inbound ones name for name and number for number, except
        /// that outbound adds the disclaimer switch and has no spam tables. Each direction's table
        /// is a separate field, so changing one leaves the other two as they were.
        /// </summary>
        public static int OutboundStripAttachments_Enabled = 1;


        //OutboundActionOnDisallowedAttachments
        public static int OutboundActionOnDisallowedAttachments_Drop_Attachment = 0;
        /// <summary>
        /// Same 0/1 meaning as the inbound table: 0 drops the attachment, 1 the whole message.
        /// Outbound defaults to 1, while inbound and internal default to 0.
        /// </summary>
        public static int OutboundActionOnDisallowedAttachments_Drop_the_Whole_Message = 1;


        //OutboundQuarantineStrippedAttachments
        public static int OutboundQuarantineStrippedAttachments_Disabled = 0;
        public static int OutboundQuarantineStrippedAttachments_Enabled = 1;


        //OutboundStripAttachmentsAdminNotification
        public static int OutboundStripAttachmentsAdminNotification_No_Alerts = 0;
        public static int OutboundStripAttachmentsAdminNotification_Informational = 1;
        public static int OutboundStripAttachmentsAdminNotification_Warning = 2;
        public static int OutboundStripAttachmentsAdminNotification_Security = 5;


        //OutboundVirusScan
        public static int OutboundVirusScan_Disabled = 0;
        public static int OutboundVirusScan_Enabled = 1;


        //OutboundVirusScanHeuristic
        public static int OutboundVirusScanHeuristic_Disabled = 0;
        public static int OutboundVirusScanHeuristic_Enabled = 1;


        //OutboundVirusScanSandbox
        public static int OutboundVirusScanSandbox_Disabled = 0;
        public static int OutboundVirusScanSandbox_Enabled = 1;


        //OutboundVirusScanDisinfection
        public static int OutboundVirusScanDisinfection_Disabled = 0;
        public static int OutboundVirusScanDisinfection_Enabled = 1;


        //OutboundVirusScanActionOnInfection
        public static int OutboundVirusScanActionOnInfection_Drop_Attachment = 1;
        /// <summary>
        /// Outbound virus action codes, 1 to drop the attachment and 2 to drop the whole message.
        /// Outbound defaults to 2, while inbound and internal default to 1.
        /// </summary>
        public static int OutboundVirusScanActionOnInfection_Drop_the_Whole_Message = 2;


        //OutboundVirusScanQuarantineInfected
        public static int OutboundVirusScanQuarantineInfected_Disabled = 0;
        public static int OutboundVirusScanQuarantineInfected_Enabled = 1;


        //OutboundVirusScanAdminNotification
        public static int OutboundVirusScanAdminNotification_No_Alerts = 0;
        public static int OutboundVirusScanAdminNotification_Informational = 1;
        public static int OutboundVirusScanAdminNotification_Warning = 2;
        public static int OutboundVirusScanAdminNotification_Security = 5;


        //OutboundVirusScanInsideArchive
        public static int OutboundVirusScanInsideArchive_Disabled = 0;
        public static int OutboundVirusScanInsideArchive_Enabled = 1;


        //OutboundActionOnArchivesExceededNestLevels
        public static int OutboundActionOnArchivesExceededNestLevels_Pass_through = 0;
        public static int OutboundActionOnArchivesExceededNestLevels_Drop_Archive = 1;
        /// <summary>
        /// Outbound archive-depth action on the 0/1/2 scale. Outbound defaults to 2, dropping the
        /// whole message, while inbound and internal default to 1.
        /// </summary>
        public static int OutboundActionOnArchivesExceededNestLevels_Drop_the_Whole_Message = 2;


        //OutboundActionOnPwdProtectedArchives
        public static int OutboundActionOnPwdProtectedArchives_Pass_through = 0;
        public static int OutboundActionOnPwdProtectedArchives_Drop_Archive = 1;
        /// <summary>
        /// Outbound password-protected archive action on the same 0/1/2 scale; its default is 2,
        /// the strictest of the three directions.
        /// </summary>
        public static int OutboundActionOnPwdProtectedArchives_Drop_the_Whole_Message = 2;


        // OutboundScanDisallowedFilesInsideArchive
        public static int OutboundScanDisallowedFilesInsideArchive_Disabled = 0;
        public static int OutboundScanDisallowedFilesInsideArchive_Enabled = 1;


        //OutboundActionOnDisallowedFilesInsideArchives
        public static int OutboundActionOnDisallowedFilesInsideArchives_Pass_through = 0;
        public static int OutboundActionOnDisallowedFilesInsideArchives_Drop_Archive = 1;
        public static int OutboundActionOnDisallowedFilesInsideArchives_Drop_the_Whole_Message = 2;


        //OutboundQuarantineDroppedArchives
        public static int OutboundQuarantineDroppedArchives_Disabled = 0;
        public static int OutboundQuarantineDroppedArchives_Enabled = 1;


        //OutboundProblematicArchiveAdminNotification
        public static int OutboundProblematicArchiveAdminNotification_No_Alerts = 0;
        public static int OutboundProblematicArchiveAdminNotification_Informational = 1;
        public static int OutboundProblematicArchiveAdminNotification_Warning = 2;
        public static int OutboundProblematicArchiveAdminNotification_Security = 5;


        //OutboundProactiveVirusThreatDetection
        public static int OutboundProactiveVirusThreatDetection_Disabled = 0;
        public static int OutboundProactiveVirusThreatDetection_Enabled = 1;


        //OutboundGraywareScan
        public static int OutboundGraywareScan_Disabled = 0;
        public static int OutboundGraywareScan_Enabled = 1;

        //OutboundActionOnGrayware
        public static int OutboundActionOnGrayware_Pass_Through = 0;
        /// <summary>
        /// Outbound grayware actions use the same 0/2/3 numbering, again with no 1. Outbound
        /// grayware scanning defaults to 0 (off), while the action default is 2.
        /// </summary>
        public static int OutboundActionOnGrayware_Drop_Attachment = 2;
        public static int OutboundActionOnGrayware_Drop_the_Whole_Message = 3;


        //OutboundQuarantineGrayware
        public static int OutboundQuarantineGrayware_Disabled = 0;
        public static int OutboundQuarantineGrayware_Enabled = 1;


        //OutboundGraywareScanAdminNotification
        public static int OutboundGraywareScanAdminNotification_No_Alerts = 0;
        public static int OutboundGraywareScanAdminNotification_Informational = 1;
        public static int OutboundGraywareScanAdminNotification_Warning = 2;
        public static int OutboundGraywareScanAdminNotification_Security = 5;


        //OutboundFilterContent
        public static int OutboundFilterContent_Disabled = 0;
        public static int OutboundFilterContent_Enabled = 1;


        //OutboundActionOnDisallowedContent
        public static int OutboundActionOnDisallowedContent_Report_only = 0;
        /// <summary>
        /// Outbound content actions on the 0 report, 1 drop, 2 quarantine scale; outbound also
        /// defaults to 2.
        /// </summary>
        public static int OutboundActionOnDisallowedContent_Drop_the_Whole_Message = 1;
        public static int OutboundActionOnDisallowedContent_Quarantine = 2;


        //OutboundContentFilterAdminNotification
        public static int OutboundContentFilterAdminNotification_No_Alerts = 0;
        public static int OutboundContentFilterAdminNotification_Informational = 1;
        public static int OutboundContentFilterAdminNotification_Warning = 2;
        public static int OutboundContentFilterAdminNotification_Security = 5;


        //OutboundUseFileTypeRecognition
        public static int OutboundUseFileTypeRecognition_Disabled = 0;
        public static int OutboundUseFileTypeRecognition_Enabled = 1;


        //OutboundAddDisclaimer
        public static int OutboundAddDisclaimer_No = 0;
        /// <summary>
        /// Disclaimer switch named No/Yes rather than Disabled/Enabled, with the same 0 and 1
        /// values. Only the outbound block has it, and it defaults to 0.
        /// </summary>
        public static int OutboundAddDisclaimer_Yes = 1;


        //OutboundActionOnMalformedMails
        public static int OutboundActionOnMalformedMails_Drop_the_Whole_Message = 1;
        /// <summary>
        /// Outbound malformed-mail actions on the same 1/2/3 scale as inbound; outbound defaults to
        /// 1.
        /// </summary>
        public static int OutboundActionOnMalformedMails_Pass_Through = 2;
        public static int OutboundActionOnMalformedMails_Pass_Through_and_Report = 3;


        //OutboundActionOnMailsExceededNestLevels
        public static int OutboundActionOnMailsExceededNestLevels_Drop_the_Whole_Message = 1;
        public static int OutboundActionOnMailsExceededNestLevels_Pass_Through = 2;


        //OutboundQuarantineProblematicMails
        public static int OutboundQuarantineProblematicMails_Disabled = 0;
        public static int OutboundQuarantineProblematicMails_Enabled = 1;


        //OutboundProblematicMailAdminNotification
        public static int OutboundProblematicMailAdminNotification_No_Alerts = 0;
        public static int OutboundProblematicMailAdminNotification_Informational = 1;
        public static int OutboundProblematicMailAdminNotification_Warning = 2;
        public static int OutboundProblematicMailAdminNotification_Security = 5;


        //InternalStripAttachments
        public static int InternalStripAttachments_Disabled = 0;
        /// <summary>
        /// Internal-mail tables follow the inbound layout without the spam tables and give the same
        /// numbers to the same names. Internal attachment stripping defaults to 0, while inbound
        /// and outbound default to 1.
        /// </summary>
        public static int InternalStripAttachments_Enabled = 1;


        //InternalActionOnDisallowedAttachments
        public static int InternalActionOnDisallowedAttachments_Drop_Attachment = 0;
        public static int InternalActionOnDisallowedAttachments_Drop_the_Whole_Message = 1;


        //InternalQuarantineStrippedAttachments
        public static int InternalQuarantineStrippedAttachments_Disabled = 0;
        public static int InternalQuarantineStrippedAttachments_Enabled = 1;


        //InternalStripAttachmentsAdminNotification
        public static int InternalStripAttachmentsAdminNotification_No_Alerts = 0;
        public static int InternalStripAttachmentsAdminNotification_Informational = 1;
        public static int InternalStripAttachmentsAdminNotification_Warning = 2;
        public static int InternalStripAttachmentsAdminNotification_Security = 5;


        //InternalVirusScan
        public static int InternalVirusScan_Disabled = 0;
        public static int InternalVirusScan_Enabled = 1;


        //InternalVirusScanHeuristic
        public static int InternalVirusScanHeuristic_Disabled = 0;
        public static int InternalVirusScanHeuristic_Enabled = 1;


        //InternalVirusScanSandbox
        public static int InternalVirusScanSandbox_Disabled = 0;
        public static int InternalVirusScanSandbox_Enabled = 1;


        //InternalVirusScanDisinfection
        public static int InternalVirusScanDisinfection_Disabled = 0;
        public static int InternalVirusScanDisinfection_Enabled = 1;


        //InternalVirusScanActionOnInfection
        public static int InternalVirusScanActionOnInfection_Drop_Attachment = 1;
        /// <summary>
        /// Internal virus action, 1 to drop the attachment or 2 to drop the whole message; internal
        /// defaults to 1, as inbound does.
        /// </summary>
        public static int InternalVirusScanActionOnInfection_Drop_the_Whole_Message = 2;


        //InternalVirusScanQuarantineInfected
        public static int InternalVirusScanQuarantineInfected_Disabled = 0;
        public static int InternalVirusScanQuarantineInfected_Enabled = 1;


        //InternalVirusScanAdminNotification
        public static int InternalVirusScanAdminNotification_No_Alerts = 0;
        public static int InternalVirusScanAdminNotification_Informational = 1;
        public static int InternalVirusScanAdminNotification_Warning = 2;
        public static int InternalVirusScanAdminNotification_Security = 5;


        //InternalVirusScanInsideArchive
        public static int InternalVirusScanInsideArchive_Disabled = 0;
        public static int InternalVirusScanInsideArchive_Enabled = 1;


        //InternalActionOnArchivesExceededNestLevels
        public static int InternalActionOnArchivesExceededNestLevels_Pass_through = 0;
        /// <summary>
        /// Internal archive-depth action on the 0/1/2 scale, defaulting to 1.
        /// </summary>
        public static int InternalActionOnArchivesExceededNestLevels_Drop_Archive = 1;
        public static int InternalActionOnArchivesExceededNestLevels_Drop_the_Whole_Message = 2;


        //InternalActionOnPwdProtectedArchives
        public static int InternalActionOnPwdProtectedArchives_Pass_through = 0;
        public static int InternalActionOnPwdProtectedArchives_Drop_Archive = 1;
        public static int InternalActionOnPwdProtectedArchives_Drop_the_Whole_Message = 2;


        //InternalScanDisallowedFilesInsideArchive
        public static int InternalScanDisallowedFilesInsideArchive_Disabled = 0;
        public static int InternalScanDisallowedFilesInsideArchive_Enabled = 1;


        //InternalActionOnDisallowedFilesInsideArchives
        public static int InternalActionOnDisallowedFilesInsideArchives_Pass_through = 0;
        public static int InternalActionOnDisallowedFilesInsideArchives_Drop_Archive = 1;
        public static int InternalActionOnDisallowedFilesInsideArchives_Drop_the_Whole_Message = 2;


        //InternalQuarantineDroppedArchives
        public static int InternalQuarantineDroppedArchives_Disabled = 0;
        public static int InternalQuarantineDroppedArchives_Enabled = 1;


        //InternalProblematicArchiveAdminNotification
        public static int InternalProblematicArchiveAdminNotification_No_Alerts = 0;
        public static int InternalProblematicArchiveAdminNotification_Informational = 1;
        public static int InternalProblematicArchiveAdminNotification_Warning = 2;
        public static int InternalProblematicArchiveAdminNotification_Security = 5;


        //InternalProactiveVirusThreatDetection
        public static int InternalProactiveVirusThreatDetection_Disabled = 0;
        public static int InternalProactiveVirusThreatDetection_Enabled = 1;


        //InternalGraywareScan
        public static int InternalGraywareScan_Disabled = 0;
        public static int InternalGraywareScan_Enabled = 1;

        //InternalActionOnGrayware
        public static int InternalActionOnGrayware_Pass_Through = 0;
        /// <summary>
        /// Internal grayware actions, same 0/2/3 numbering with 1 skipped.
        /// </summary>
        public static int InternalActionOnGrayware_Drop_Attachment = 2;
        public static int InternalActionOnGrayware_Drop_the_Whole_Message = 3;


        //InternalQuarantineGrayware
        public static int InternalQuarantineGrayware_Disabled = 0;
        public static int InternalQuarantineGrayware_Enabled = 1;


        //InternalGraywareScanAdminNotification
        public static int InternalGraywareScanAdminNotification_No_Alerts = 0;
        public static int InternalGraywareScanAdminNotification_Informational = 1;
        public static int InternalGraywareScanAdminNotification_Warning = 2;
        public static int InternalGraywareScanAdminNotification_Security = 5;


        //InternalFilterContent
        public static int InternalFilterContent_Disabled = 0;
        public static int InternalFilterContent_Enabled = 1;


        //InternalActionOnDisallowedContent
        public static int InternalActionOnDisallowedContent_Report_only = 0;
        /// <summary>
        /// Internal content actions, 0 report only, 1 drop, 2 quarantine; internal defaults to 2.
        /// </summary>
        public static int InternalActionOnDisallowedContent_Drop_the_Whole_Message = 1;
        public static int InternalActionOnDisallowedContent_Quarantine = 2;


        //InternalContentFilterAdminNotification
        public static int InternalContentFilterAdminNotification_No_Alerts = 0;
        public static int InternalContentFilterAdminNotification_Informational = 1;
        public static int InternalContentFilterAdminNotification_Warning = 2;
        public static int InternalContentFilterAdminNotification_Security = 5;


        //InternalUseFileTypeRecognition
        public static int InternalUseFileTypeRecognition_Disabled = 0;
        public static int InternalUseFileTypeRecognition_Enabled = 1;


        //InternalActionOnMalformedMails
        public static int InternalActionOnMalformedMails_Drop_the_Whole_Message = 1;
        /// <summary>
        /// Internal malformed-mail actions on the 1/2/3 scale. Internal defaults to 3, pass through
        /// and report, where the other two directions default to 1.
        /// </summary>
        public static int InternalActionOnMalformedMails_Pass_Through = 2;
        public static int InternalActionOnMalformedMails_Pass_Through_and_Report = 3;


        //InternalActionOnMailsExceededNestLevels
        public static int InternalActionOnMailsExceededNestLevels_Drop_the_Whole_Message = 1;
        /// <summary>
        /// Internal mails over the nesting depth default to 2, pass through, rather than the drop
        /// code 1 used by inbound and outbound.
        /// </summary>
        public static int InternalActionOnMailsExceededNestLevels_Pass_Through = 2;


        //InternalQuarantineProblematicMails
        public static int InternalQuarantineProblematicMails_Disabled = 0;
        public static int InternalQuarantineProblematicMails_Enabled = 1;


        //InternalProblematicMailAdminNotification
        public static int InternalProblematicMailAdminNotification_No_Alerts = 0;
        public static int InternalProblematicMailAdminNotification_Informational = 1;
        public static int InternalProblematicMailAdminNotification_Warning = 2;
        public static int InternalProblematicMailAdminNotification_Security = 5;


        /// <summary>
        /// Each property below is a plain pass-through to a private field. Setters store any value
        /// given, including null strings and numbers outside the Min/Max fields or code tables
        /// above, and getters return it unchanged. Range and code checks have to happen wherever
        /// settings are loaded or edited.
        /// </summary>
        public string Language
        {
            get { return _Language; }
            set { _Language = value; }
        }
        /// <summary>
        /// Defaults to a fixed, non-empty sender address; the value is kept as a string with no
        /// format check.
        /// </summary>
        public string NotificationSenderAddress
        {
            get { return _NotificationSenderAddress; }
            set { _NotificationSenderAddress = value; }
        }
        /// <summary>
        /// Internal domains and intranet hosts default to empty strings, not null. Each is stored
        /// as a single string, so splitting it into entries is left to the code that reads it.
        /// </summary>
        public string InternalDomains
        {
            get { return _InternalDomains; }
            set { _InternalDomains = value; }
        }
        public string IntranetHosts
        {
            get { return _IntranetHosts; }
            set { _IntranetHosts = value; }
        }
        /// <summary>
        /// Table properties hand out the stored array itself: the getter returns the same instance
        /// it holds, so changing an element through a caller's reference changes these settings
        /// too. All four array fields start as null rather than empty, so readers need a null check
        /// before iterating or reading Length.
        /// </summary>
        public xFileListsTable[] FileListsTable
        {
            get { return _FileListsTable; }
            set { _FileListsTable = value; }
        }
        public xMessageTemplatesTable[] MessageTemplatesTable
        {
            get { return _MessageTemplatesTable; }
            set { _MessageTemplatesTable = value; }
        }


        /// <summary>
        /// Quarantine storage and log paths default to relative paths with backslash separators.
        /// .NET file APIs resolve relative paths against the process's current directory, so the
        /// folder actually used depends on where the process runs from.
        /// </summary>
        public string QuarantineStoragePath
        {
            get { return _QuarantineStoragePath; }
            set { _QuarantineStoragePath = value; }
        }
        /// <summary>
        /// Milliseconds; the GlobalRetentionPeriod_Min and _Max fields give the allowed range of
        /// 360000 to int.MaxValue.
        /// </summary>
        public int GlobalRetentionPeriod
        {
            get { return _GlobalRetentionPeriod; }
            set { _GlobalRetentionPeriod = value; }
        }
        /// <summary>
        /// Milliseconds, with a range of 30000 to 259200000 from the GlobalCleanupInterval_Min and
        /// _Max fields. The cleanup exception table below starts as null.
        /// </summary>
        public int GlobalCleanupInterval
        {
            get { return _GlobalCleanupInterval; }
            set { _GlobalCleanupInterval = value; }
        }
        public xQuarantineCleanupExceptionsTable[] QuarantineCleanupExceptionsTable
        {
            get { return _QuarantineCleanupExceptionsTable; }
            set { _QuarantineCleanupExceptionsTable = value; }
        }
        /// <summary>
        /// No Min/Max fields exist for this setting; the default is 1000.
        /// </summary>
        public int QuarantineSubdirFilesMaximumNumber
        {
            get { return _QuarantineSubdirFilesMaximumNumber; }
            set { _QuarantineSubdirFilesMaximumNumber = value; }
        }
        /// <summary>
        /// Megabytes, with a range of 0 to 10240 from the QuarantineSizeThreshold bounds.
        /// </summary>
        public int QuarantineSizeThreshold
        {
            get { return _QuarantineSizeThreshold; }
            set { _QuarantineSizeThreshold = value; }
        }
        /// <summary>
        /// Item count with a range of 0 to int.MaxValue; the default is 100000.
        /// </summary>
        public int QuarantinedItemsThreshold
        {
            get { return _QuarantinedItemsThreshold; }
            set { _QuarantinedItemsThreshold = value; }
        }
        /// <summary>
        /// Holds one of the 1-to-5 alert codes from NotifyWhenQuarantineThresholdIsReached; the
        /// default of 3 is the error alert.
        /// </summary>
        public int NotifyWhenQuarantineThresholdIsReached
        {
            get { return _NotifyWhenQuarantineThresholdIsReached; }
            set { _NotifyWhenQuarantineThresholdIsReached = value; }
        }
        /// <summary>
        /// A template name stored as text; the default names the released-quarantine template.
        /// </summary>
        public string ReturnedQuarantineMessageTemplate
        {
            get { return _ReturnedQuarantineMessageTemplate; }
            set { _ReturnedQuarantineMessageTemplate = value; }
        }
        /// <summary>
        /// Minutes between reprocessing runs, one of the AutomaticallyProcessUnsafeMessages values
        /// 0, 60, 240, 480, 1440, 2880 or 4320; the default of 480 is the eight-hour choice.
        /// </summary>
        public int AutomaticallyProcessUnsafeMessages
        {
            get { return _AutomaticallyProcessUnsafeMessages; }
            set { _AutomaticallyProcessUnsafeMessages = value; }
        }
        /// <summary>
        /// Attempts from 1 to 10 per its bounds; the default is 3.
        /// </summary>
        public int MaxAttemptsProcessUnsafeMessages
        {
            get { return _MaxAttemptsProcessUnsafeMessages; }
            set { _MaxAttemptsProcessUnsafeMessages = value; }
        }
        /// <summary>
        /// 1 leaves unsafe messages in quarantine after the last attempt, 2 releases them; the
        /// default is 1.
        /// </summary>
        public int FinalActionOnUnsafeMessages
        {
            get { return _FinalActionOnUnsafeMessages; }
            set { _FinalActionOnUnsafeMessages = value; }
        }
        public string QuarantineLogDirectory
        {
            get { return _QuarantineLogDirectory; }
            set { _QuarantineLogDirectory = value; }
        }
        /// <summary>
        /// Milliseconds, with a range of 360000 to int.MaxValue; the default of 8640000 is 144
        /// minutes.
        /// </summary>
        public int QuarantineLogRotateInterval
        {
            get { return _QuarantineLogRotateInterval; }
            set { _QuarantineLogRotateInterval = value; }
        }
        /// <summary>
        /// Kept log count, 1 to 365; the default is 8.
        /// </summary>
        public int NumRotatedQuarantineLogs
        {
            get { return _NumRotatedQuarantineLogs; }
            set { _NumRotatedQuarantineLogs = value; }
        }


        /// <summary>
        /// 0 disabled or 1 enabled per the AutomaticSampleSubmission codes; the default is 0.
        /// </summary>
        public int AutomaticSampleSubmission
        {
            get { return _AutomaticSampleSubmission; }
            set { _AutomaticSampleSubmission = value; }
        }
        /// <summary>
        /// A text value whose default is a number, a comma, a name and a trailing newline; its
        /// leading 200 equals QCECategory_Infected.
        /// </summary>
        public string SendTheseSamplesAutomatically
        {
            get { return _SendTheseSamplesAutomatically; }
            set { _SendTheseSamplesAutomatically = value; }
        }
        /// <summary>
        /// Defaults to an http URL stored as text, with no format check.
        /// </summary>
        public string HospitalServerAddress
        {
            get { return _HospitalServerAddress; }
            set { _HospitalServerAddress = value; }
        }
        public int SampleSubmissionMaxAttempts
        {
            get { return _SampleSubmissionMaxAttempts; }
            set { _SampleSubmissionMaxAttempts = value; }
        }
        /// <summary>
        /// Milliseconds between resends, with a range of 30000 to 360000; the default is 90000.
        /// </summary>
        public int SampleSubmissionResendInterval
        {
            get { return _SampleSubmissionResendInterval; }
            set { _SampleSubmissionResendInterval = value; }
        }
        public int SampleSubmissionConnectionTimeout
        {
            get { return _SampleSubmissionConnectionTimeout; }
            set { _SampleSubmissionConnectionTimeout = value; }
        }
        public int SampleSubmissionSendTimeout
        {
            get { return _SampleSubmissionSendTimeout; }
            set { _SampleSubmissionSendTimeout = value; }
        }


        /// <summary>
        /// The scanner host defaults to the IPv4 loopback address, which refers to the local
        /// machine, and the port to 18971.
        /// </summary>
        public string ContentScannerServerAddress
        {
            get { return _ContentScannerServerAddress; }
            set { _ContentScannerServerAddress = value; }
        }
        public int ContentScannerServerPort
        {
            get { return _ContentScannerServerPort; }
            set { _ContentScannerServerPort = value; }
        }
        /// <summary>
        /// 1 enabled or 0 disabled per the SCIPLocalInteractionMode codes; the default is 1.
        /// </summary>
        public int SCIPLocalInteractionMode
        {
            get
            {
                return _SCIPLocalInteractionMode;
            }
            set
            {
                _SCIPLocalInteractionMode = value;
            }
        }
        /// <summary>
        /// Kilobytes per the default's comment, so the default of 1024 is one megabyte. No Min/Max
        /// fields bound it.
        /// </summary>
        public int SCIPMaxSizeInMemoryData
        {
            get
            {
                return _SCIPMaxSizeInMemoryData;
            }
            set
            {
                _SCIPMaxSizeInMemoryData = value;
            }
        }
        /// <summary>
        /// Seconds per the default's comment, so 600 s is 10 minutes. No Min/Max fields bound it.
        /// </summary>
        public int SCIPRestoreConnectionInterval
        {
            get
            {
                return _SCIPRestoreConnectionInterval;
            }
            set
            {
                _SCIPRestoreConnectionInterval = value;
            }
        }
        /// <summary>
        /// Seconds, with a range of 600 to 3600 from the SCIPConnectionTimeout bounds; the default
        /// is 900.
        /// </summary>
        public int SCIPConnectionTimeout
        {
            get { return _SCIPConnectionTimeout; }
            set { _SCIPConnectionTimeout = value; }
        }
        /// <summary>
        /// Defaults to a relative backslash path, resolved against the current directory like the
        /// quarantine and log paths.
        /// </summary>
        public string SCIPWorkingDirectory
        {
            get
            {
                return _SCIPWorkingDirectory;
            }
            set
            {
                _SCIPWorkingDirectory = value;
            }
        }


        /// <summary>
        /// The default's comment calls 360000 six minutes, which holds if the unit is milliseconds,
        /// since 360000 ms is 360 s. No Min/Max fields bound it.
        /// </summary>
        public int NewFolderPollingInterval
        {
            get
            {
                return _NewFolderPollingInterval;
            }
            set
            {
                _NewFolderPollingInterval = value;
            }
        }


        /// <summary>
        /// 0 or 1 per the InboundStripAttachments codes; the default is 1.
        /// </summary>
        public int InboundStripAttachments
        {
            get { return _InboundStripAttachments; }
            set { _InboundStripAttachments = value; }
        }
        public string InboundStripAttachmentsList
        {
            get { return _InboundStripAttachmentsList; }
            set { _InboundStripAttachmentsList = value; }
        }
        public string InboundStripAttachmentsExcludedList
        {
            get { return _InboundStripAttachmentsExcludedList; }
            set { _InboundStripAttachmentsExcludedList = value; }
        }
        /// <summary>
        /// 0 drops the attachment, 1 the whole message; inbound defaults to 0.
        /// </summary>
        public int InboundActionOnDisallowedAttachments
        {
            get { return _InboundActionOnDisallowedAttachments; }
            set { _InboundActionOnDisallowedAttachments = value; }
        }
        public int InboundQuarantineStrippedAttachments
        {
            get { return _InboundQuarantineStrippedAttachments; }
            set { _InboundQuarantineStrippedAttachments = value; }
        }
        public string InboundStripAttachmentsQuarantineExcludedList
        {
            get { return _InboundStripAttachmentsQuarantineExcludedList; }
            set { _InboundStripAttachmentsQuarantineExcludedList = value; }
        }
        public string InboundStripAttachmentsRecipientNotificationTemplate
        {
            get { return _InboundStripAttachmentsRecipientNotificationTemplate; }
            set { _InboundStripAttachmentsRecipientNotificationTemplate = value; }
        }
        public string InboundStripAttachmentsSenderNotificationTemplate
        {
            get { return _InboundStripAttachmentsSenderNotificationTemplate; }
            set { _InboundStripAttachmentsSenderNotificationTemplate = value; }
        }
        public string InboundStripAttachmentsWithoutNotification
        {
            get { return _InboundStripAttachmentsWithoutNotification; }
            set { _InboundStripAttachmentsWithoutNotification = value; }
        }
        public int InboundStripAttachmentsAdminNotification
        {
            get { return _InboundStripAttachmentsAdminNotification; }
            set { _InboundStripAttachmentsAdminNotification = value; }
        }


        public int InboundVirusScan
        {
            get { return _InboundVirusScan; }
            set { _InboundVirusScan = value; }
        }
        public string InboundVirusScanAttachmentsList
        {
            get { return _InboundVirusScanAttachmentsList; }
            set { _InboundVirusScanAttachmentsList = value; }
        }
        public string InboundVirusScanExcludedAttachmentsList
        {
            get { return _InboundVirusScanExcludedAttachmentsList; }
            set { _InboundVirusScanExcludedAttachmentsList = value; }
        }
        public int InboundVirusScanHeuristic
        {
            get { return _InboundVirusScanHeuristic; }
            set { _InboundVirusScanHeuristic = value; }
        }
        public int InboundVirusScanSandbox
        {
            get { return _InboundVirusScanSandbox; }
            set { _InboundVirusScanSandbox = value; }
        }
        public int InboundVirusScanDisinfection
        {
            get { return _InboundVirusScanDisinfection; }
            set { _InboundVirusScanDisinfection = value; }
        }
        /// <summary>
        /// 1 drops the attachment, 2 the whole message; 0 is not a code for this setting.
        /// </summary>
        public int InboundVirusScanActionOnInfection
        {
            get { return _InboundVirusScanActionOnInfection; }
            set { _InboundVirusScanActionOnInfection = value; }
        }
        public int InboundVirusScanQuarantineInfected
        {
            get { return _InboundVirusScanQuarantineInfected; }
            set { _InboundVirusScanQuarantineInfected = value; }
        }
        public string InboundVirusScanQuarantineExcludedList
        {
            get { return _InboundVirusScanQuarantineExcludedList; }
            set { _InboundVirusScanQuarantineExcludedList = value; }
        }
        public string InboundVirusScanRecipientNotificationTemplate
        {
            get { return _InboundVirusScanRecipientNotificationTemplate; }
            set { _InboundVirusScanRecipientNotificationTemplate = value; }
        }
        public string InboundVirusScanSenderNotificationTemplate
        {
            get { return _InboundVirusScanSenderNotificationTemplate; }
            set { _InboundVirusScanSenderNotificationTemplate = value; }
        }
        public string InboundVirusScanWithoutNotification
        {
            get { return _InboundVirusScanWithoutNotification; }
            set { _InboundVirusScanWithoutNotification = value; }
        }
        public int InboundVirusScanAdminNotification
        {
            get { return _InboundVirusScanAdminNotification; }
            set { _InboundVirusScanAdminNotification = value; }
        }
        public int InboundVirusScanInsideArchive
        {
            get { return _InboundVirusScanInsideArchive; }
            set { _InboundVirusScanInsideArchive = value; }
        }
        public string InboundVirusScanInsideArchiveList
        {
            get { return _InboundVirusScanInsideArchiveList; }
            set { _InboundVirusScanInsideArchiveList = value; }
        }
        public string InboundVirusScanInsideArchiveExcludedList
        {
            get { return _InboundVirusScanInsideArchiveExcludedList; }
            set { _InboundVirusScanInsideArchiveExcludedList = value; }
        }
        /// <summary>
        /// Archive depth with no Min/Max fields; all three directions default to 3.
        /// </summary>
        public int InboundMaxArchiveNestedLevel
        {
            get { return _InboundMaxArchiveNestedLevel; }
            set { _InboundMaxArchiveNestedLevel = value; }
        }
        public int InboundActionOnArchivesExceededNestLevels
        {
            get { return _InboundActionOnArchivesExceededNestLevels; }
            set { _InboundActionOnArchivesExceededNestLevels = value; }
        }
        /// <summary>
        /// Holds 0, 1 or 2 on the archive action scale; inbound defaults to 1.
        /// </summary>
        public int InboundActionOnPwdProtectedArchives
        {
            get { return _InboundActionOnPwdProtectedArchives; }
            set { _InboundActionOnPwdProtectedArchives = value; }
        }
        public int InboundScanDisallowedFilesInsideArchive
        {
            get { return _InboundScanDisallowedFilesInsideArchive; }
            set { _InboundScanDisallowedFilesInsideArchive = value; }
        }
        public string InboundScanDisallowedFilesInsideArchiveList
        {
            get { return _InboundScanDisallowedFilesInsideArchiveList; }
            set { _InboundScanDisallowedFilesInsideArchiveList = value; }
        }
        public int InboundActionOnDisallowedFilesInsideArchives
        {
            get { return _InboundActionOnDisallowedFilesInsideArchives; }
            set { _InboundActionOnDisallowedFilesInsideArchives = value; }
        }
        public int InboundQuarantineDroppedArchives
        {
            get { return _InboundQuarantineDroppedArchives; }
            set { _InboundQuarantineDroppedArchives = value; }
        }
        public int InboundProblematicArchiveAdminNotification
        {
            get { return _InboundProblematicArchiveAdminNotification; }
            set { _InboundProblematicArchiveAdminNotification = value; }
        }


        public int InboundProactiveVirusThreatDetection
        {
            get { return _InboundProactiveVirusThreatDetection; }
            set { _InboundProactiveVirusThreatDetection = value; }
        }


        public int InboundGraywareScan
        {
            get { return _InboundGraywareScan; }
            set { _InboundGraywareScan = value; }
        }
        /// <summary>
        /// Holds 0, 2 or 3 from the grayware action table; 1 is not a grayware action.
        /// </summary>
        public int InboundActionOnGrayware
        {
            get { return _InboundActionOnGrayware; }
            set { _InboundActionOnGrayware = value; }
        }
        public string InboundGraywareExclusionList
        {
            get { return _InboundGraywareExclusionList; }
            set { _InboundGraywareExclusionList = value; }
        }
        public int InboundQuarantineGrayware
        {
            get { return _InboundQuarantineGrayware; }
            set { _InboundQuarantineGrayware = value; }
        }
        public string InboundGraywareQuarantineExcludedList
        {
            get { return _InboundGraywareQuarantineExcludedList; }
            set { _InboundGraywareQuarantineExcludedList = value; }
        }
        public string InboundGraywareScanRecipientNotificationTemplate
        {
            get { return _InboundGraywareScanRecipientNotificationTemplate; }
            set { _InboundGraywareScanRecipientNotificationTemplate = value; }
        }
        public string InboundGraywareScanSenderNotificationTemplate
        {
            get { return _InboundGraywareScanSenderNotificationTemplate; }
            set { _InboundGraywareScanSenderNotificationTemplate = value; }
        }
        public string InboundGraywareScanWithoutNotification
        {
            get { return _InboundGraywareScanWithoutNotification; }
            set { _InboundGraywareScanWithoutNotification = value; }
        }
        public int InboundGraywareScanAdminNotification
        {
            get { return _InboundGraywareScanAdminNotification; }
            set { _InboundGraywareScanAdminNotification = value; }
        }


        public int InboundFilterContent
        {
            get { return _InboundFilterContent; }
            set { _InboundFilterContent = value; }
        }
        public string InboundDisallowedKeywordsMessageSubject
        {
            get { return _InboundDisallowedKeywordsMessageSubject; }
            set { _InboundDisallowedKeywordsMessageSubject = value; }
        }
        public string InboundDisallowedKeywordsMessageText
        {
            get { return _InboundDisallowedKeywordsMessageText; }
            set { _InboundDisallowedKeywordsMessageText = value; }
        }
        /// <summary>
        /// 0 report only, 1 drop the whole message, 2 quarantine; the default is 2.
        /// </summary>
        public int InboundActionOnDisallowedContent
        {
            get { return _InboundActionOnDisallowedContent; }
            set { _InboundActionOnDisallowedContent = value; }
        }
        public string InboundContentFilterRecipientNotificationTemplate
        {
            get { return _InboundContentFilterRecipientNotificationTemplate; }
            set { _InboundContentFilterRecipientNotificationTemplate = value; }
        }
        public string InboundContentFilterSenderNotificationTemplate
        {
            get { return _InboundContentFilterSenderNotificationTemplate; }
            set { _InboundContentFilterSenderNotificationTemplate = value; }
        }
        public int InboundContentFilterAdminNotification
        {
            get { return _InboundContentFilterAdminNotification; }
            set { _InboundContentFilterAdminNotification = value; }
        }


        public int InboundSpamFiltering
        {
            get { return _InboundSpamFiltering; }
            set { _InboundSpamFiltering = value; }
        }
        public int InboundHeuristicSpamAnalysis
        {
            get { return _InboundHeuristicSpamAnalysis; }
            set { _InboundHeuristicSpamAnalysis = value; }
        }
        /// <summary>
        /// Range 1 to 9 from the InboundSpamFilteringLevel bounds; the default is 5.
        /// </summary>
        public int InboundSpamFilteringLevel
        {
            get { return _InboundSpamFilteringLevel; }
            set { _InboundSpamFilteringLevel = value; }
        }
        /// <summary>
        /// Array of spam action entries, null by default; the getter returns the stored instance
        /// itself.
        /// </summary>
        public xInboundActionOnSpamMessageTable[] InboundActionOnSpamMessageTable
        {
            get { return _InboundActionOnSpamMessageTable; }
            set { _InboundActionOnSpamMessageTable = value; }
        }
        public int InboundAddXHeaderSpamFlag
        {
            get { return _InboundAddXHeaderSpamFlag; }
            set { _InboundAddXHeaderSpamFlag = value; }
        }
        public int InboundAddXHeaderSpamSummary
        {
            get { return _InboundAddXHeaderSpamSummary; }
            set { _InboundAddXHeaderSpamSummary = value; }
        }
        public int InboundModifySpamMessageSubject
        {
            get { return _InboundModifySpamMessageSubject; }
            set { _InboundModifySpamMessageSubject = value; }
        }
        /// <summary>
        /// Text for the spam subject, defaulting to the word SPAM framed by asterisks.
        /// </summary>
        public string InboundTextToSpamMessageSubject
        {
            get { return _InboundTextToSpamMessageSubject; }
            set { _InboundTextToSpamMessageSubject = value; }
        }
        public string InboundForwardSpamToEmailAddress
        {
            get { return _InboundForwardSpamToEmailAddress; }
            set { _InboundForwardSpamToEmailAddress = value; }
        }

        /// <summary>
        /// Safe and blocked sender and recipient lists all default to empty strings, each stored as
        /// a single string.
        /// </summary>
        public string InboundSafeSenders
        {
            get { return _InboundSafeSenders; }
            set { _InboundSafeSenders = value; }
        }
        public string InboundBlockedSenders
        {
            get { return _InboundBlockedSenders; }
            set { _InboundBlockedSenders = value; }
        }
        public string InboundSafeRecipients
        {
            get { return _InboundSafeRecipients; }
            set { _InboundSafeRecipients = value; }
        }
        public string InboundBlockedRecipients
        {
            get { return _InboundBlockedRecipients; }
            set { _InboundBlockedRecipients = value; }
        }
        /// <summary>
        /// Range 1 to 2097152 from the InboundSpamFilterMaxMailSize bounds; the default is 200.
        /// </summary>
        public int InboundSpamFilterMaxMailSize
        {
            get { return _InboundSpamFilterMaxMailSize; }
            set { _InboundSpamFilterMaxMailSize = value; }
        }


        public int InboundUseFileTypeRecognition
        {
            get { return _InboundUseFileTypeRecognition; }
            set { _InboundUseFileTypeRecognition = value; }
        }
        /// <summary>
        /// Holds 1, 2 or 3 from the malformed-mail table; inbound defaults to 1.
        /// </summary>
        public int InboundActionOnMalformedMails
        {
            get { return _InboundActionOnMalformedMails; }
            set { _InboundActionOnMalformedMails = value; }
        }
        /// <summary>
        /// Mail nesting depth with no Min/Max fields; it defaults to 3 in every direction.
        /// </summary>
        public int InboundMaxMailNestedLevel
        {
            get { return _InboundMaxMailNestedLevel; }
            set { _InboundMaxMailNestedLevel = value; }
        }
        public int InboundActionOnMailsExceededNestLevels
        {
            get { return _InboundActionOnMailsExceededNestLevels; }
            set { _InboundActionOnMailsExceededNestLevels = value; }
        }
        public int InboundQuarantineProblematicMails
        {
            get { return _InboundQuarantineProblematicMails; }
            set { _InboundQuarantineProblematicMails = value; }
        }
        public int InboundProblematicMailAdminNotification
        {
            get { return _InboundProblematicMailAdminNotification; }
            set { _InboundProblematicMailAdminNotification = value; }
        }
        public string InboundMailTrustedSenders
        {
            get { return _InboundMailTrustedSenders; }
            set { _InboundMailTrustedSenders = value; }
        }
        public string InboundMailTrustedRecipients
        {
            get { return _InboundMailTrustedRecipients; }
            set { _InboundMailTrustedRecipients = value; }
        }


        public int OutboundStripAttachments
        {
            get { return _OutboundStripAttachments; }
            set { _OutboundStripAttachments = value; }
        }
        public string OutboundStripAttachmentsList
        {
            get { return _OutboundStripAttachmentsList; }
            set { _OutboundStripAttachmentsList = value; }
        }
        public string OutboundStripAttachmentsExcludedList
        {
            get { return _OutboundStripAttachmentsExcludedList; }
            set { _OutboundStripAttachmentsExcludedList = value; }
        }
        public int OutboundActionOnDisallowedAttachments
        {
            get { return _OutboundActionOnDisallowedAttachments; }
            set { _OutboundActionOnDisallowedAttachments = value; }
        }
        public int OutboundQuarantineStrippedAttachments
        {
            get { return _OutboundQuarantineStrippedAttachments; }
            set { _OutboundQuarantineStrippedAttachments = value; }
        }
        public string OutboundStripAttachmentsQuarantineExcludedList
        {
            get { return _OutboundStripAttachmentsQuarantineExcludedList; }
            set { _OutboundStripAttachmentsQuarantineExcludedList = value; }
        }
        public string OutboundStripAttachmentsRecipientNotificationTemplate
        {
            get { return _OutboundStripAttachmentsRecipientNotificationTemplate; }
            set { _OutboundStripAttachmentsRecipientNotificationTemplate = value; }
        }
        public string OutboundStripAttachmentsSenderNotificationTemplate
        {
            get { return _OutboundStripAttachmentsSenderNotificationTemplate; }
            set { _OutboundStripAttachmentsSenderNotificationTemplate = value; }
        }
        public string OutboundStripAttachmentsWithoutNotification
        {
            get { return _OutboundStripAttachmentsWithoutNotification; }
            set { _OutboundStripAttachmentsWithoutNotification = value; }
        }
        public int OutboundStripAttachmentsAdminNotification
        {
            get { return _OutboundStripAttachmentsAdminNotification; }
            set { _OutboundStripAttachmentsAdminNotification = value; }
        }


        public int OutboundVirusScan
        {
            get { return _OutboundVirusScan; }
            set { _OutboundVirusScan = value; }
        }
        public string OutboundVirusScanAttachmentsList
        {
            get { return _OutboundVirusScanAttachmentsList; }
            set { _OutboundVirusScanAttachmentsList = value; }
        }
        public string OutboundVirusScanExcludedAttachmentsList
        {
            get { return _OutboundVirusScanExcludedAttachmentsList; }
            set { _OutboundVirusScanExcludedAttachmentsList = value; }
        }
        public int OutboundVirusScanHeuristic
        {
            get { return _OutboundVirusScanHeuristic; }
            set { _OutboundVirusScanHeuristic = value; }
        }
        public int OutboundVirusScanSandbox
        {
            get { return _OutboundVirusScanSandbox; }
            set { _OutboundVirusScanSandbox = value; }
        }
        public int OutboundVirusScanDisinfection
        {
            get { return _OutboundVirusScanDisinfection; }
            set { _OutboundVirusScanDisinfection = value; }
        }
        public int OutboundVirusScanActionOnInfection
        {
            get { return _OutboundVirusScanActionOnInfection; }
            set { _OutboundVirusScanActionOnInfection = value; }
        }
        public int OutboundVirusScanQuarantineInfected
        {
            get { return _OutboundVirusScanQuarantineInfected; }
            set { _OutboundVirusScanQuarantineInfected = value; }
        }
        public string OutboundVirusScanQuarantineExcludedList
        {
            get { return _OutboundVirusScanQuarantineExcludedList; }
            set { _OutboundVirusScanQuarantineExcludedList = value; }
        }
        public string OutboundVirusScanRecipientNotificationTemplate
        {
            get { return _OutboundVirusScanRecipientNotificationTemplate; }
            set { _OutboundVirusScanRecipientNotificationTemplate = value; }
        }
        public string OutboundVirusScanSenderNotificationTemplate
        {
            get { return _OutboundVirusScanSenderNotificationTemplate; }
            set { _OutboundVirusScanSenderNotificationTemplate = value; }
        }
        public string OutboundVirusScanWithoutNotification
        {
            get { return _OutboundVirusScanWithoutNotification; }
            set { _OutboundVirusScanWithoutNotification = value; }
        }
        public int OutboundVirusScanAdminNotification
        {
            get { return _OutboundVirusScanAdminNotification; }
            set { _OutboundVirusScanAdminNotification = value; }
        }
        public int OutboundVirusScanInsideArchive
        {
            get { return _OutboundVirusScanInsideArchive; }
            set { _OutboundVirusScanInsideArchive = value; }
        }
        public string OutboundVirusScanInsideArchiveList
        {
            get { return _OutboundVirusScanInsideArchiveList; }
            set { _OutboundVirusScanInsideArchiveList = value; }
        }
        public string OutboundVirusScanInsideArchiveExcludedList
        {
            get { return _OutboundVirusScanInsideArchiveExcludedList; }
            set { _OutboundVirusScanInsideArchiveExcludedList = value; }
        }
        public int OutboundMaxArchiveNestedLevel
        {
            get { return _OutboundMaxArchiveNestedLevel; }
            set { _OutboundMaxArchiveNestedLevel = value; }
        }
        public int OutboundActionOnArchivesExceededNestLevels
        {
            get { return _OutboundActionOnArchivesExceededNestLevels; }
            set { _OutboundActionOnArchivesExceededNestLevels = value; }
        }
        public int OutboundActionOnPwdProtectedArchives
        {
            get { return _OutboundActionOnPwdProtectedArchives; }
            set { _OutboundActionOnPwdProtectedArchives = value; }
        }
        public int OutboundScanDisallowedFilesInsideArchive
        {
            get { return _OutboundScanDisallowedFilesInsideArchive; }
            set { _OutboundScanDisallowedFilesInsideArchive = value; }
        }
        public string OutboundScanDisallowedFilesInsideArchiveList
        {
            get { return _OutboundScanDisallowedFilesInsideArchiveList; }
            set { _OutboundScanDisallowedFilesInsideArchiveList = value; }
        }
        public int OutboundActionOnDisallowedFilesInsideArchives
        {
            get { return _OutboundActionOnDisallowedFilesInsideArchives; }
            set { _OutboundActionOnDisallowedFilesInsideArchives = value; }
        }
        public int OutboundQuarantineDroppedArchives
        {
            get { return _OutboundQuarantineDroppedArchives; }
            set { _OutboundQuarantineDroppedArchives = value; }
        }
        public int OutboundProblematicArchiveAdminNotification
        {
            get { return _OutboundProblematicArchiveAdminNotification; }
            set { _OutboundProblematicArchiveAdminNotification = value; }
        }


        public int OutboundProactiveVirusThreatDetection
        {
            get { return _OutboundProactiveVirusThreatDetection; }
            set { _OutboundProactiveVirusThreatDetection = value; }
        }


        public int OutboundGraywareScan
        {
            get { return _OutboundGraywareScan; }
            set { _OutboundGraywareScan = value; }
        }
        public int OutboundActionOnGrayware
        {
            get { return _OutboundActionOnGrayware; }
            set { _OutboundActionOnGrayware = value; }
        }
        public string OutboundGraywareExclusionList
        {
            get { return _OutboundGraywareExclusionList; }
            set { _OutboundGraywareExclusionList = value; }
        }
        public int OutboundQuarantineGrayware
        {
            get { return _OutboundQuarantineGrayware; }
            set { _OutboundQuarantineGrayware = value; }
        }
        public string OutboundGraywareQuarantineExcludedList
        {
            get { return _OutboundGraywareQuarantineExcludedList; }
            set { _OutboundGraywareQuarantineExcludedList = value; }
        }
        public string OutboundGraywareScanRecipientNotificationTemplate
        {
            get { return _OutboundGraywareScanRecipientNotificationTemplate; }
            set { _OutboundGraywareScanRecipientNotificationTemplate = value; }
        }
        public string OutboundGraywareScanSenderNotificationTemplate
        {
            get { return _OutboundGraywareScanSenderNotificationTemplate; }
            set { _OutboundGraywareScanSenderNotificationTemplate = value; }
        }
        public string OutboundGraywareScanWithoutNotification
        {
            get { return _OutboundGraywareScanWithoutNotification; }
            set { _OutboundGraywareScanWithoutNotification = value; }
        }
        public int OutboundGraywareScanAdminNotification
        {
            get { return _OutboundGraywareScanAdminNotification; }
            set { _OutboundGraywareScanAdminNotification = value; }
        }


        public int OutboundFilterContent
        {
            get { return _OutboundFilterContent; }
            set { _OutboundFilterContent = value; }
        }
        public string OutboundDisallowedKeywordsMessageSubject
        {
            get { return _OutboundDisallowedKeywordsMessageSubject; }
            set { _OutboundDisallowedKeywordsMessageSubject = value; }
        }
        public string OutboundDisallowedKeywordsMessageText
        {
            get { return _OutboundDisallowedKeywordsMessageText; }
            set { _OutboundDisallowedKeywordsMessageText = value; }
        }
        public int OutboundActionOnDisallowedContent
        {
            get { return _OutboundActionOnDisallowedContent; }
            set { _OutboundActionOnDisallowedContent = value; }
        }
        public string OutboundContentFilterRecipientNotificationTemplate
        {
            get { return _OutboundContentFilterRecipientNotificationTemplate; }
            set { _OutboundContentFilterRecipientNotificationTemplate = value; }
        }
        public string OutboundContentFilterSenderNotificationTemplate
        {
            get { return _OutboundContentFilterSenderNotificationTemplate; }
            set { _OutboundContentFilterSenderNotificationTemplate = value; }
        }
        public int OutboundContentFilterAdminNotification
        {
            get { return _OutboundContentFilterAdminNotification; }
            set { _OutboundContentFilterAdminNotification = value; }
        }


        public int OutboundUseFileTypeRecognition
        {
            get { return _OutboundUseFileTypeRecognition; }
            set { _OutboundUseFileTypeRecognition = value; }
        }
        /// <summary>
        /// 0 for No or 1 for Yes per the OutboundAddDisclaimer codes; the default is 0.
        /// </summary>
        public int OutboundAddDisclaimer
        {
            get { return _OutboundAddDisclaimer; }
            set { _OutboundAddDisclaimer = value; }
        }
        /// <summary>
        /// Disclaimer text defaults to a row of hash characters ending in a newline.
        /// </summary>
        public string OutboundDisclaimerText
        {
            get { return _OutboundDisclaimerText; }
            set { _OutboundDisclaimerText = value; }
        }
        public int OutboundActionOnMalformedMails
        {
            get { return _OutboundActionOnMalformedMails; }
            set { _OutboundActionOnMalformedMails = value; }
        }
        public int OutboundMaxMailNestedLevel
        {
            get { return _OutboundMaxMailNestedLevel; }
            set { _OutboundMaxMailNestedLevel = value; }
        }
        public int OutboundActionOnMailsExceededNestLevels
        {
            get { return _OutboundActionOnMailsExceededNestLevels; }
            set { _OutboundActionOnMailsExceededNestLevels = value; }
        }
        public int OutboundQuarantineProblematicMails
        {
            get { return _OutboundQuarantineProblematicMails; }
            set { _OutboundQuarantineProblematicMails = value; }
        }
        public int OutboundProblematicMailAdminNotification
        {
            get { return _OutboundProblematicMailAdminNotification; }
            set { _OutboundProblematicMailAdminNotification = value; }
        }
        public string OutboundMailTrustedSenders
        {
            get { return _OutboundMailTrustedSenders; }
            set { _OutboundMailTrustedSenders = value; }
        }
        public string OutboundMailTrustedRecipients
        {
            get { return _OutboundMailTrustedRecipients; }
            set { _OutboundMailTrustedRecipients = value; }
        }


        /// <summary>
        /// Internal-mail properties mirror the inbound ones apart from the spam settings; internal
        /// stripping defaults to 0.
        /// </summary>
        public int InternalStripAttachments
        {
            get { return _InternalStripAttachments; }
            set { _InternalStripAttachments = value; }
        }
        public string InternalStripAttachmentsList
        {
            get { return _InternalStripAttachmentsList; }
            set { _InternalStripAttachmentsList = value; }
        }
        public string InternalStripAttachmentsExcludedList
        {
            get { return _InternalStripAttachmentsExcludedList; }
            set { _InternalStripAttachmentsExcludedList = value; }
        }
        public int InternalActionOnDisallowedAttachments
        {
            get { return _InternalActionOnDisallowedAttachments; }
            set { _InternalActionOnDisallowedAttachments = value; }
        }
        public int InternalQuarantineStrippedAttachments
        {
            get { return _InternalQuarantineStrippedAttachments; }
            set { _InternalQuarantineStrippedAttachments = value; }
        }
        public string InternalStripAttachmentsQuarantineExcludedList
        {
            get { return _InternalStripAttachmentsQuarantineExcludedList; }
            set { _InternalStripAttachmentsQuarantineExcludedList = value; }
        }
        public string InternalStripAttachmentsRecipientNotificationTemplate
        {
            get { return _InternalStripAttachmentsRecipientNotificationTemplate; }
            set { _InternalStripAttachmentsRecipientNotificationTemplate = value; }
        }
        public string InternalStripAttachmentsSenderNotificationTemplate
        {
            get { return _InternalStripAttachmentsSenderNotificationTemplate; }
            set { _InternalStripAttachmentsSenderNotificationTemplate = value; }
        }
        public string InternalStripAttachmentsWithoutNotification
        {
            get { return _InternalStripAttachmentsWithoutNotification; }
            set { _InternalStripAttachmentsWithoutNotification = value; }
        }
        public int InternalStripAttachmentsAdminNotification
        {
            get { return _InternalStripAttachmentsAdminNotification; }
            set { _InternalStripAttachmentsAdminNotification = value; }
        }


        public int InternalVirusScan
        {
            get { return _InternalVirusScan; }
            set { _InternalVirusScan = value; }
        }
        public string InternalVirusScanAttachmentsList
        {
            get { return _InternalVirusScanAttachmentsList; }
            set { _InternalVirusScanAttachmentsList = value; }
        }
        public string InternalVirusScanExcludedAttachmentsList
        {
            get { return _InternalVirusScanExcludedAttachmentsList; }
            set { _InternalVirusScanExcludedAttachmentsList = value; }
        }
        public int InternalVirusScanHeuristic
        {
            get { return _InternalVirusScanHeuristic; }
            set { _InternalVirusScanHeuristic = value; }
        }
        public int InternalVirusScanSandbox
        {
            get { return _InternalVirusScanSandbox; }
            set { _InternalVirusScanSandbox = value; }
        }
        public int InternalVirusScanDisinfection
        {
            get { return _InternalVirusScanDisinfection; }
            set { _InternalVirusScanDisinfection = value; }
        }
        public int InternalVirusScanActionOnInfection
        {
            get { return _InternalVirusScanActionOnInfection; }
            set { _InternalVirusScanActionOnInfection = value; }
        }
        public int InternalVirusScanQuarantineInfected
        {
            get { return _InternalVirusScanQuarantineInfected; }
            set { _InternalVirusScanQuarantineInfected = value; }
        }
        public string InternalVirusScanQuarantineExcludedList
        {
            get { return _InternalVirusScanQuarantineExcludedList; }
            set { _InternalVirusScanQuarantineExcludedList = value; }
        }
        public string InternalVirusScanRecipientNotificationTemplate
        {
            get { return _InternalVirusScanRecipientNotificationTemplate; }
            set { _InternalVirusScanRecipientNotificationTemplate = value; }
        }
        public string InternalVirusScanSenderNotificationTemplate
        {
            get { return _InternalVirusScanSenderNotificationTemplate; }
            set { _InternalVirusScanSenderNotificationTemplate = value; }
        }
        public string InternalVirusScanWithoutNotification
        {
            get { return _InternalVirusScanWithoutNotification; }
            set { _InternalVirusScanWithoutNotification = value; }
        }
        public int InternalVirusScanAdminNotification
        {
            get { return _InternalVirusScanAdminNotification; }
            set { _InternalVirusScanAdminNotification = value; }
        }
        public int InternalVirusScanInsideArchive
        {
            get { return _InternalVirusScanInsideArchive; }
            set { _InternalVirusScanInsideArchive = value; }
        }
        public string InternalVirusScanInsideArchiveList
        {
            get { return _InternalVirusScanInsideArchiveList; }
            set { _InternalVirusScanInsideArchiveList = value; }
        }
        public string InternalVirusScanInsideArchiveExcludedList
        {
            get { return _InternalVirusScanInsideArchiveExcludedList; }
            set { _InternalVirusScanInsideArchiveExcludedList = value; }
        }
        public int InternalMaxArchiveNestedLevel
        {
            get { return _InternalMaxArchiveNestedLevel; }
            set { _InternalMaxArchiveNestedLevel = value; }
        }
        public int InternalActionOnArchivesExceededNestLevels
        {
            get { return _InternalActionOnArchivesExceededNestLevels; }
            set { _InternalActionOnArchivesExceededNestLevels = value; }
        }
        public int InternalActionOnPwdProtectedArchives
        {
            get { return _InternalActionOnPwdProtectedArchives; }
            set { _InternalActionOnPwdProtectedArchives = value; }
        }
        public int InternalScanDisallowedFilesInsideArchive
        {
            get { return _InternalScanDisallowedFilesInsideArchive; }
            set { _InternalScanDisallowedFilesInsideArchive = value; }
        }
        public string InternalScanDisallowedFilesInsideArchiveList
        {
            get { return _InternalScanDisallowedFilesInsideArchiveList; }
            set { _InternalScanDisallowedFilesInsideArchiveList = value; }
        }
        public int InternalActionOnDisallowedFilesInsideArchives
        {
            get { return _InternalActionOnDisallowedFilesInsideArchives; }
            set { _InternalActionOnDisallowedFilesInsideArchives = value; }
        }
        public int InternalQuarantineDroppedArchives
        {
            get { return _InternalQuarantineDroppedArchives; }
            set { _InternalQuarantineDroppedArchives = value; }
        }
        public int InternalProblematicArchiveAdminNotification
        {
            get { return _InternalProblematicArchiveAdminNotification; }
            set { _InternalProblematicArchiveAdminNotification = value; }
        }


        public int InternalProactiveVirusThreatDetection
        {
            get { return _InternalProactiveVirusThreatDetection; }
            set { _InternalProactiveVirusThreatDetection = value; }
        }


        public int InternalGraywareScan
        {
            get { return _InternalGraywareScan; }
            set { _InternalGraywareScan = value; }
        }
        public int InternalActionOnGrayware
        {
            get { return _InternalActionOnGrayware; }
            set { _InternalActionOnGrayware = value; }
        }
        public string InternalGraywareExclusionList
        {
            get { return _InternalGraywareExclusionList; }
            set { _InternalGraywareExclusionList = value; }
        }
        public int InternalQuarantineGrayware
        {
            get { return _InternalQuarantineGrayware; }
            set { _InternalQuarantineGrayware = value; }
        }
        public string InternalGraywareQuarantineExcludedList
        {
            get { return _InternalGraywareQuarantineExcludedList; }
            set { _InternalGraywareQuarantineExcludedList = value; }
        }
        public string InternalGraywareScanRecipientNotificationTemplate
        {
            get { return _InternalGraywareScanRecipientNotificationTemplate; }
            set { _InternalGraywareScanRecipientNotificationTemplate = value; }
        }
        public string InternalGraywareScanSenderNotificationTemplate
        {
            get { return _InternalGraywareScanSenderNotificationTemplate; }
            set { _InternalGraywareScanSenderNotificationTemplate = value; }
        }
        public string InternalGraywareScanWithoutNotification
        {
            get { return _InternalGraywareScanWithoutNotification; }
            set { _InternalGraywareScanWithoutNotification = value; }
        }
        public int InternalGraywareScanAdminNotification
        {
            get { return _InternalGraywareScanAdminNotification; }
            set { _InternalGraywareScanAdminNotification = value; }
        }


        public int InternalFilterContent
        {
            get { return _InternalFilterContent; }
            set { _InternalFilterContent = value; }
        }
        public string InternalDisallowedKeywordsMessageSubject
        {
            get { return _InternalDisallowedKeywordsMessageSubject; }
            set { _InternalDisallowedKeywordsMessageSubject = value; }
        }
        public string InternalDisallowedKeywordsMessageText
        {
            get { return _InternalDisallowedKeywordsMessageText; }
            set { _InternalDisallowedKeywordsMessageText = value; }
        }
        public int InternalActionOnDisallowedContent
        {
            get { return _InternalActionOnDisallowedContent; }
            set { _InternalActionOnDisallowedContent = value; }
        }
        public string InternalContentFilterRecipientNotificationTemplate
        {
            get { return _InternalContentFilterRecipientNotificationTemplate; }
            set { _InternalContentFilterRecipientNotificationTemplate = value; }
        }
        public string InternalContentFilterSenderNotificationTemplate
        {
            get { return _InternalContentFilterSenderNotificationTemplate; }
            set { _InternalContentFilterSenderNotificationTemplate = value; }
        }
        public int InternalContentFilterAdminNotification
        {
            get { return _InternalContentFilterAdminNotification; }
            set { _InternalContentFilterAdminNotification = value; }
        }


        public int InternalUseFileTypeRecognition
        {
            get { return _InternalUseFileTypeRecognition; }
            set { _InternalUseFileTypeRecognition = value; }
        }
        /// <summary>
        /// The internal malformed-mail action defaults to 3, pass through and report.
        /// </summary>
        public int InternalActionOnMalformedMails
        {
            get { return _InternalActionOnMalformedMails; }
            set { _InternalActionOnMalformedMails = value; }
        }
        public int InternalMaxMailNestedLevel
        {
            get { return _InternalMaxMailNestedLevel; }
            set { _InternalMaxMailNestedLevel = value; }
        }
        public int InternalActionOnMailsExceededNestLevels
        {
            get { return _InternalActionOnMailsExceededNestLevels; }
            set { _InternalActionOnMailsExceededNestLevels = value; }
        }
        public int InternalQuarantineProblematicMails
        {
            get { return _InternalQuarantineProblematicMails; }
            set { _InternalQuarantineProblematicMails = value; }
        }
        public int InternalProblematicMailAdminNotification
        {
            get { return _InternalProblematicMailAdminNotification; }
            set { _InternalProblematicMailAdminNotification = value; }
        }
        public string InternalMailTrustedSenders
        {
            get { return _InternalMailTrustedSenders; }
            set { _InternalMailTrustedSenders = value; }
        }
        public string InternalMailTrustedRecipients
        {
            get { return _InternalMailTrustedRecipients; }
            set { _InternalMailTrustedRecipients = value; }
        }


        // settings member variables




        // INBOX SETTINGS
        private string _Language = "ENG";
        /// <summary>
        /// The defaults below are applied by field initializers whenever an instance is created
        /// with new, and each int default matches one of the codes or lies inside a range declared
        /// above. Language defaults to the three-letter text ENG, and the sender address to a fixed
        /// non-empty string.
        /// </summary>
        private string _NotificationSenderAddress = "administrator@example.com";
        private string _InternalDomains = "";
        private string _IntranetHosts = "";
        private xFileListsTable[] _FileListsTable = null;
        private xMessageTemplatesTable[] _MessageTemplatesTable = null;


        //QUARANTINE SETTINGS
        private string _QuarantineStoragePath = ".\\quarantine";
        /// <summary>
        /// 259200000 ms is 259200 s, or 4320 minutes, and lies inside the retention range.
        /// </summary>
        private int _GlobalRetentionPeriod = 259200000; // millisec / 72 hours
        /// <summary>
        /// 360000 ms is 360 s, inside the 30000 to 259200000 cleanup range.
        /// </summary>
        private int _GlobalCleanupInterval = 360000; // millisec / 6 min
        private xQuarantineCleanupExceptionsTable[] _QuarantineCleanupExceptionsTable = null;
        private int _QuarantineSubdirFilesMaximumNumber = 1000;
        /// <summary>
        /// Inside the 0 to 10240 MB range.
        /// </summary>
        private int _QuarantineSizeThreshold = 200; // megabyte / 200 megabyte
        private int _QuarantinedItemsThreshold = 100000; // 100000
        /// <summary>
        /// 3 is NotifyWhenQuarantineThresholdIsReached_Send_Error_Alert.
        /// </summary>
        private int _NotifyWhenQuarantineThresholdIsReached = 3;
        private string _ReturnedQuarantineMessageTemplate = "Default Released Quarantine Message";
        /// <summary>
        /// Equal to AutomaticallyProcessUnsafeMessages_Every_8_hours, 480 minutes.
        /// </summary>
        private int _AutomaticallyProcessUnsafeMessages = 8 * 60; // min / 8 hours
        private int _MaxAttemptsProcessUnsafeMessages = 3;
        /// <summary>
        /// 1 is FinalActionOnUnsafeMessages_Leave_in_Quarantine.
        /// </summary>
        private int _FinalActionOnUnsafeMessages = 1;
        private string _QuarantineLogDirectory = ".\\log";
        /// <summary>
        /// 8640000 ms is 8640 s, or 144 minutes, within 360000 to int.MaxValue.
        /// </summary>
        private int _QuarantineLogRotateInterval = 8640000; // millisec
        private int _NumRotatedQuarantineLogs = 8;


        //SAMPLE SUBMISSION SETTINGS
        private int _AutomaticSampleSubmission = 0; // 0
        /// <summary>
        /// Sample submission starts off, since 0 is AutomaticSampleSubmission_Disabled. The default
        /// sample text starts with 200, the value of QCECategory_Infected, and ends with a newline.
        /// </summary>
        private string _SendTheseSamplesAutomatically = "200, Email.0Day.Malware\n";
        private string _HospitalServerAddress = "http://hospital.example/HospitalServer/";
        private int _SampleSubmissionMaxAttempts = 3;
        /// <summary>
        /// Inside the 30000 to 360000 resend range.
        /// </summary>
        private int _SampleSubmissionResendInterval = 90000; // 90 sec
        /// <summary>
        /// The connection timeout of 1000 lies inside 500 to 30000, and the send timeout of 500
        /// equals the minimum.
        /// </summary>
        private int _SampleSubmissionConnectionTimeout = 1000;
        private int _SampleSubmissionSendTimeout = 500;


        //ANTIVIRUS SETTINGS
        private string _ContentScannerServerAddress = "127.0.0.1";
        /// <summary>
        /// Inside the 1 to 65535 port range.
        /// </summary>
        private int _ContentScannerServerPort = 18971;
        private int _SCIPLocalInteractionMode = 1;
        private int _SCIPMaxSizeInMemoryData = 1024; // kilobyte / 1048576 bytes / 1 megabyte
        private int _SCIPRestoreConnectionInterval = 600; // sec
        /// <summary>
        /// 900 s is 15 minutes, inside 600 to 3600.
        /// </summary>
        private int _SCIPConnectionTimeout = 900; // sec
        private string _SCIPWorkingDirectory = ".\\temp";
        private int _NewFolderPollingInterval = 360000; // 6 min


        //INBOUND ANTISPAM SETTINGS
        private int _InboundStripAttachments = 1;
        /// <summary>
        /// Inbound stripping starts on (1) with the list name Disallowed Files.
        /// </summary>
        private string _InboundStripAttachmentsList = "Disallowed Files";
        private string _InboundStripAttachmentsExcludedList = "";
        /// <summary>
        /// 0 drops only the attachment inbound.
        /// </summary>
        private int _InboundActionOnDisallowedAttachments = 0;
        private int _InboundQuarantineStrippedAttachments = 1;
        private string _InboundStripAttachmentsQuarantineExcludedList = "";
        private string _InboundStripAttachmentsRecipientNotificationTemplate = "";
        private string _InboundStripAttachmentsSenderNotificationTemplate = "";
        private string _InboundStripAttachmentsWithoutNotification = "";
        private int _InboundStripAttachmentsAdminNotification = 1;

        private int _InboundVirusScan = 1;
        private string _InboundVirusScanAttachmentsList = "All Files";
        private string _InboundVirusScanExcludedAttachmentsList = "";
        private int _InboundVirusScanHeuristic = 1;
        /// <summary>
        /// Inbound sandbox and disinfection start off (0), while outbound and internal start with
        /// disinfection on (1).
        /// </summary>
        private int _InboundVirusScanSandbox = 0;
        private int _InboundVirusScanDisinfection = 0;
        /// <summary>
        /// 1 drops the infected attachment; outbound uses 2.
        /// </summary>
        private int _InboundVirusScanActionOnInfection = 1;
        private int _InboundVirusScanQuarantineInfected = 1;
        /// <summary>
        /// The same list name fills both the quarantine exclusion and the without-notification
        /// setting here and in the other two directions.
        /// </summary>
        private string _InboundVirusScanQuarantineExcludedList = "Mass-Mailer Worms";
        private string _InboundVirusScanRecipientNotificationTemplate = "";
        private string _InboundVirusScanSenderNotificationTemplate = "";
        private string _InboundVirusScanWithoutNotification = "Mass-Mailer Worms";
        private int _InboundVirusScanAdminNotification = 1;
        private int _InboundVirusScanInsideArchive = 1;
        private string _InboundVirusScanInsideArchiveList = "Unsafe Files";
        private string _InboundVirusScanInsideArchiveExcludedList = "";
        private int _InboundMaxArchiveNestedLevel = 3;
        /// <summary>
        /// 1 drops an over-nested archive; outbound uses 2.
        /// </summary>
        private int _InboundActionOnArchivesExceededNestLevels = 1;
        /// <summary>
        /// 1 drops a password-protected archive inbound.
        /// </summary>
        private int _InboundActionOnPwdProtectedArchives = 1;
        private int _InboundScanDisallowedFilesInsideArchive = 0;
        private string _InboundScanDisallowedFilesInsideArchiveList = "Disallowed Files";
        private int _InboundActionOnDisallowedFilesInsideArchives = 1;
        private int _InboundQuarantineDroppedArchives = 1;
        private int _InboundProblematicArchiveAdminNotification = 1;

        private int _InboundProactiveVirusThreatDetection = 1;

        private int _InboundGraywareScan = 1;
        /// <summary>
        /// 2 is InboundActionOnGrayware_Drop_Attachment.
        /// </summary>
        private int _InboundActionOnGrayware = 2;
        private string _InboundGraywareExclusionList = "";
        private int _InboundQuarantineGrayware = 1;
        private string _InboundGraywareQuarantineExcludedList = "";
        private string _InboundGraywareScanRecipientNotificationTemplate = "";
        private string _InboundGraywareScanSenderNotificationTemplate = "";
        private string _InboundGraywareScanWithoutNotification = "";
        private int _InboundGraywareScanAdminNotification = 1;

        private int _InboundFilterContent = 0;
        private string _InboundDisallowedKeywordsMessageSubject = "Disallowed Subject Keywords";
        private string _InboundDisallowedKeywordsMessageText = "Disallowed Message Keywords";
        /// <summary>
        /// 2 is the quarantine code for disallowed content.
        /// </summary>
        private int _InboundActionOnDisallowedContent = 2;
        private string _InboundContentFilterRecipientNotificationTemplate = "";
        private string _InboundContentFilterSenderNotificationTemplate = "";
        private int _InboundContentFilterAdminNotification = 1;

        private int _InboundSpamFiltering = 1;
        private int _InboundHeuristicSpamAnalysis = 1;
        /// <summary>
        /// 5 is the middle of the 1 to 9 range.
        /// </summary>
        private int _InboundSpamFilteringLevel = 5;
        /// <summary>
        /// Null until a table is assigned.
        /// </summary>
        private xInboundActionOnSpamMessageTable[] _InboundActionOnSpamMessageTable = null;
        private int _InboundAddXHeaderSpamFlag = 1;
        private int _InboundAddXHeaderSpamSummary = 1;
        private int _InboundModifySpamMessageSubject = 1;
        private string _InboundTextToSpamMessageSubject = "*** SPAM ***";
        private string _InboundForwardSpamToEmailAddress = "";
        private string _InboundSafeSenders = "";
        private string _InboundBlockedSenders = "";
        private string _InboundSafeRecipients = "";
        private string _InboundBlockedRecipients = "";
        /// <summary>
        /// Inside the 1 to 2097152 range.
        /// </summary>
        private int _InboundSpamFilterMaxMailSize = 200;

        private int _InboundUseFileTypeRecognition = 1;
        /// <summary>
        /// 1 drops malformed inbound mails.
        /// </summary>
        private int _InboundActionOnMalformedMails = 1;
        private int _InboundMaxMailNestedLevel = 3;
        private int _InboundActionOnMailsExceededNestLevels = 1;
        private int _InboundQuarantineProblematicMails = 1;
        private int _InboundProblematicMailAdminNotification = 1;
        private string _InboundMailTrustedSenders = "";
        private string _InboundMailTrustedRecipients = "";


        //OUTBOUND ANTISPAM SETTINGS
        private int _OutboundStripAttachments = 1;
        private string _OutboundStripAttachmentsList = "Disallowed Files";
        private string _OutboundStripAttachmentsExcludedList = "";
        /// <summary>
        /// 1 drops the whole message outbound.
        /// </summary>
        private int _OutboundActionOnDisallowedAttachments = 1;
        private int _OutboundQuarantineStrippedAttachments = 1;
        private string _OutboundStripAttachmentsQuarantineExcludedList = "";
        private string _OutboundStripAttachmentsRecipientNotificationTemplate = "";
        private string _OutboundStripAttachmentsSenderNotificationTemplate = "Default Notification to Sender";
        private string _OutboundStripAttachmentsWithoutNotification = "";
        private int _OutboundStripAttachmentsAdminNotification = 1;

        private int _OutboundVirusScan = 1;
        /// <summary>
        /// Outbound scans the Unsafe Files list rather than inbound's All Files.
        /// </summary>
        private string _OutboundVirusScanAttachmentsList = "Unsafe Files";
        private string _OutboundVirusScanExcludedAttachmentsList = "";
        private int _OutboundVirusScanHeuristic = 0;
        private int _OutboundVirusScanSandbox = 0;
        private int _OutboundVirusScanDisinfection = 1;
        /// <summary>
        /// 2 drops the whole infected message.
        /// </summary>
        private int _OutboundVirusScanActionOnInfection = 2;
        private int _OutboundVirusScanQuarantineInfected = 1;
        private string _OutboundVirusScanQuarantineExcludedList = "Mass-Mailer Worms";
        private string _OutboundVirusScanRecipientNotificationTemplate = "";
        private string _OutboundVirusScanSenderNotificationTemplate = "Default Virus Warning to Sender";
        private string _OutboundVirusScanWithoutNotification = "Mass-Mailer Worms";
        /// <summary>
        /// 5 is the security level.
        /// </summary>
        private int _OutboundVirusScanAdminNotification = 5;
        private int _OutboundVirusScanInsideArchive = 1;
        private string _OutboundVirusScanInsideArchiveList = "Unsafe Files";
        private string _OutboundVirusScanInsideArchiveExcludedList = "";
        private int _OutboundMaxArchiveNestedLevel = 3;
        /// <summary>
        /// 2 drops the whole message for over-nested archives.
        /// </summary>
        private int _OutboundActionOnArchivesExceededNestLevels = 2;
        /// <summary>
        /// 2 drops the whole message for password-protected archives.
        /// </summary>
        private int _OutboundActionOnPwdProtectedArchives = 2;
        private int _OutboundScanDisallowedFilesInsideArchive = 0;
        private string _OutboundScanDisallowedFilesInsideArchiveList = "Disallowed Files";
        private int _OutboundActionOnDisallowedFilesInsideArchives = 2;
        private int _OutboundQuarantineDroppedArchives = 1;
        private int _OutboundProblematicArchiveAdminNotification = 1;

        /// <summary>
        /// Proactive detection starts off outbound, as does grayware scanning just below.
        /// </summary>
        private int _OutboundProactiveVirusThreatDetection = 0;

        private int _OutboundGraywareScan = 0;
        private int _OutboundActionOnGrayware = 2;
        private string _OutboundGraywareExclusionList = "";
        private int _OutboundQuarantineGrayware = 1;
        private string _OutboundGraywareQuarantineExcludedList = "";
        private string _OutboundGraywareScanRecipientNotificationTemplate = "";
        private string _OutboundGraywareScanSenderNotificationTemplate = "";
        private string _OutboundGraywareScanWithoutNotification = "";
        private int _OutboundGraywareScanAdminNotification = 1;

        private int _OutboundFilterContent = 0;
        private string _OutboundDisallowedKeywordsMessageSubject = "Disallowed Subject Keywords";
        private string _OutboundDisallowedKeywordsMessageText = "Disallowed Message Keywords";
        private int _OutboundActionOnDisallowedContent = 2;
        private string _OutboundContentFilterRecipientNotificationTemplate = "";
        private string _OutboundContentFilterSenderNotificationTemplate = "Default Content Warning to Sender";
        private int _OutboundContentFilterAdminNotification = 1;

        private int _OutboundUseFileTypeRecognition = 1;
        private int _OutboundAddDisclaimer = 0;
        /// <summary>
        /// A row of hash characters and a newline; the disclaimer switch defaults to 0.
        /// </summary>
        private string _OutboundDisclaimerText = "###########################################\n";
        private int _OutboundActionOnMalformedMails = 1;
        private int _OutboundMaxMailNestedLevel = 3;
        private int _OutboundActionOnMailsExceededNestLevels = 1;
        private int _OutboundQuarantineProblematicMails = 1;
        private int _OutboundProblematicMailAdminNotification = 1;
        private string _OutboundMailTrustedSenders = "";
        private string _OutboundMailTrustedRecipients = "";


        //INTERNAL ANTISPAM SETTINGS
        private int _InternalStripAttachments = 0;
        /// <summary>
        /// Internal stripping starts off (0), using the Disallowed Files list name.
        /// </summary>
        private string _InternalStripAttachmentsList = "Disallowed Files";
        private string _InternalStripAttachmentsExcludedList = "";
        private int _InternalActionOnDisallowedAttachments = 0;
        private int _InternalQuarantineStrippedAttachments = 1;
        private string _InternalStripAttachmentsQuarantineExcludedList = "";
        private string _InternalStripAttachmentsRecipientNotificationTemplate = "";
        private string _InternalStripAttachmentsSenderNotificationTemplate = "Default Notification to Sender";
        private string _InternalStripAttachmentsWithoutNotification = "";
        private int _InternalStripAttachmentsAdminNotification = 1;

        private int _InternalVirusScan = 1;
        private string _InternalVirusScanAttachmentsList = "Unsafe Files";
        private string _InternalVirusScanExcludedAttachmentsList = "";
        private int _InternalVirusScanHeuristic = 0;
        private int _InternalVirusScanSandbox = 0;
        private int _InternalVirusScanDisinfection = 1;
        /// <summary>
        /// 1 drops the infected attachment internally.
        /// </summary>
        private int _InternalVirusScanActionOnInfection = 1;
        private int _InternalVirusScanQuarantineInfected = 1;
        private string _InternalVirusScanQuarantineExcludedList = "Mass-Mailer Worms";
        private string _InternalVirusScanRecipientNotificationTemplate = "";
        private string _InternalVirusScanSenderNotificationTemplate = "Default Virus Warning to Sender";
        private string _InternalVirusScanWithoutNotification = "Mass-Mailer Worms";
        /// <summary>
        /// 5 is the security level.
        /// </summary>
        private int _InternalVirusScanAdminNotification = 5;
        private int _InternalVirusScanInsideArchive = 1;
        private string _InternalVirusScanInsideArchiveList = "Unsafe Files";
        private string _InternalVirusScanInsideArchiveExcludedList = "";
        private int _InternalMaxArchiveNestedLevel = 3;
        private int _InternalActionOnArchivesExceededNestLevels = 1;
        /// <summary>
        /// 0 passes password-protected archives through internally.
        /// </summary>
        private int _InternalActionOnPwdProtectedArchives = 0;
        private int _InternalScanDisallowedFilesInsideArchive = 0;
        private string _InternalScanDisallowedFilesInsideArchiveList = "Disallowed Files";
        private int _InternalActionOnDisallowedFilesInsideArchives = 1;
        private int _InternalQuarantineDroppedArchives = 1;
        private int _InternalProblematicArchiveAdminNotification = 1;

        private int _InternalProactiveVirusThreatDetection = 0;

        private int _InternalGraywareScan = 0;
        private int _InternalActionOnGrayware = 2;
        private string _InternalGraywareExclusionList = "";
        private int _InternalQuarantineGrayware = 1;
        private string _InternalGraywareQuarantineExcludedList = "";
        private string _InternalGraywareScanRecipientNotificationTemplate = "";
        private string _InternalGraywareScanSenderNotificationTemplate = "";
        private string _InternalGraywareScanWithoutNotification = "";
        private int _InternalGraywareScanAdminNotification = 1;

        private int _InternalFilterContent = 0;
        private string _InternalDisallowedKeywordsMessageSubject = "Disallowed Subject Keywords";
        private string _InternalDisallowedKeywordsMessageText = "Disallowed Message Keywords";
        private int _InternalActionOnDisallowedContent = 2;
        private string _InternalContentFilterRecipientNotificationTemplate = "";
        private string _InternalContentFilterSenderNotificationTemplate = "Default Content Warning to Sender";
        private int _InternalContentFilterAdminNotification = 1;

        /// <summary>
        /// File type recognition starts off internally but on for inbound and outbound.
        /// </summary>
        private int _InternalUseFileTypeRecognition = 0;
        /// <summary>
        /// 3 passes malformed internal mails through and reports them.
        /// </summary>
        private int _InternalActionOnMalformedMails = 3;
        private int _InternalMaxMailNestedLevel = 3;
        /// <summary>
        /// 2 passes over-nested internal mails through.
        /// </summary>
        private int _InternalActionOnMailsExceededNestLevels = 2;
        private int _InternalQuarantineProblematicMails = 1;
        private int _InternalProblematicMailAdminNotification = 1;
        private string _InternalMailTrustedSenders = "";
        private string _InternalMailTrustedRecipients = "";
    }
}
