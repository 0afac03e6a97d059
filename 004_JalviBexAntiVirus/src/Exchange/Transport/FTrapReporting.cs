namespace JalviBex.AntiVirus.Exchange.Transport
{
	public enum FSTrapSeverity: int
	{
		REPORT_NONE  = 0, None = REPORT_NONE,
		REPORT_INFO  = 1,
		REPORT_WARN  = 2,
		REPORT_ERR   = 3,
		REPORT_FERR  = 4,
		REPORT_SECR  = 5
	};

	public enum FSTrapId : int
	{
		// PLATFORM / INTERNAL

		// Error: File read failed
		errFileRead = 1,

		// Error: File write failed
		errFileWrite = 2,

		// Error: Unable to access directory
		errDirectoryAccessDenied = 3,

		// Info: Starting module.
		infoModuleStarting = 5,

		// Info: Module started.
		infoModuleStarted = 10,

		// Error: Module not started. 
		errStartFailed = 15,

		// Info: Module stopped.
		infoModuleStopped = 20,

		// Info: Module extended information available
		infoModuleExtendedInfo = 23,

		// Error: Module not started, failed to load.
		errCantLoadModule = 25,

		// Info: Settings changed.
		infoSettingsChanged = 30,

		// Info: New settings received.
		infoNewSettingsReceived = 31,

		// Error: Reading settings failed.
		errReadSettingsFailed = 40,

		// Error: Passing changed settings failed.
		errPassSettingsFailed = 45,

		// Info: Statistics were reset.
		infoStatisticsReset = 50,

		// Error: Updating statistics failed.
		errUpdateStatsFailed = 60,

		// Error: Resetting statistics failed.
		errStatsResetFailed = 70,

		// Error: Reading custom policy failed
		errPolicyReadFailed = 80,

		// Error: Applying custom policy failed
		errPolicySetFailed = 90,



		// TRANSPORT / DETECTION

		// Virus alert: Malicious content detected.
		virusAlert = 100,
		// Virus found: Malicious content detected.
		virusFound = 105,

		// Infection alert: Message/Attachment is infected.
		virusAlertInfected = 110,
		// Virus alert - message was disinfected.
		virusAlertDisinfected = 120,

		// Grayware alert: Grayware detected.
		graywareAlert = 121,

		// Error: Scanning failed.
		errScanError = 125,

		// Error: Scanning session timeout.
		errScanTimeout = 126,

		// High virus risk message detected.
		highVirusRisk = 127,

		// Medium virus risk message detected.
		mediumVirusRisk = 128,


		// TRANSPORT / SCANNING

		// Info: Manual scanning started.
		infoManualScanningStarted = 130,

		// Info: Initial scanning started.
		infoInitialScanningStarted = 131,

		// Info: Scheduled scanning started.
		infoScheduledScanningStarted = 132,

		// Info: Manual scanning finished.
		infoManualScanningFinished = 140,

		// Info: Initial scanning finished.
		infoInitialScanningFinished = 141,

		// Info: Scheduled scanning finished.
		infoScheduledScanningFinished = 142,

		// Warning: Manual scanning aborted.
		warnManualScanningAborted = 150,

		// Warning: Initial scanning aborted.
		warnInitialScanningAborted = 151,

		// Warning: Scheduled scanning aborted.
		warnScheduledScanningAborted = 152,

		// Error: Manual scanning failed.
		errManualScanningFailed = 160,

		// Error: Initial scanning failed.
		errInitialScanningFailed = 161,

		// Error: Scheduled scanning failed.
		errScheduledScanningFailed = 162,

		// Warning: Manual scanning conflict.
		warnManualScanningConflict = 170,

		// Info: Scheduled scanning postponed.
		infoScheduledScanningPostponed = 172,

		// Info: Background scanning ON.
		infoBackgroundScanOn = 180,

		// Info: Background scanning OFF.
		infoBackgroundScanOff = 181,

		// Info: Report of Manual Scanning session.
		infoManualScanningReport = 190,

		// Info: Report of Initial Scanning session.
		infoInitialScanningReport = 191,

		// Info: Report of Scheduled Scanning session.
		infoScheduledScanningReport = 192,


		// TRANSPORT / CONNECTION

		// Error: Can't connect server.
		errConnectServer = 200,

		// Warning: Switching server.
		warnSwitchServer = 210,

		// Error: No working servers.
		errNoMoreServer = 220,

		// Info: Connection established.
		infoConnectionEstablished = 230,


		// TRANSPORT / FILTER

		// Error: Unable to scan message.
		errUnableScanMessage = 300,

		// Warning: Sending warning failed.
		warnSendWarningFailed = 310,

		// Warning: Message quarantined.
		warnMessageQuarantined = 320,

		// Warning: Message processing stopped.
		warnMessageStopped = 321,

		// Error: The error returned by a method in the AV API.
		errWronAvApi = 330,

		// Error: An error in public folder occurred
		errPublicStoreError = 340,

		// Error: An error in private folder occurred
		errPrivateStoreError = 341,

		// Sec attachment stripped
		secAttachmentStripped = 360,

		// Warning: Failed to quarantine stripped attachments.
		warnQuarantineStrippedAttachFailed = 365,

		// Warning: Failed to quarantine message.
		warnQuarantineMessageFailed = 366,

		// Error: Invalid quarantine directory.
		errInvalidQrntDir = 370,

		// Info: Using last known good quarantine directory.
		infoQrntDirLastGoodKnown = 371,

		// Warning: Quarantine directory is near capacity.
		warnQrntDirNearCapacity = 375,

		// Warning: Quarantine directory has reached its size limit.
		warnQrntDirSizeThreshold = 376,

		// Warning: Quarantine directory contains large number of items.
		warnQrntItemsThreshold = 377,

		// Error: Evaluation license has expired
		errEvalExpired = 400,

		// Error: Evaluation license has expired for Spam Control.
		errSpamControlEvalExpired = 401,

		// Warning: Evaluation license will expire in some days
		warnEvalLeftDays = 405,

		// Warning: Spam Control evaluation license will expire in some days.
		warnSpamControlEvalLeftDays = 406,

		// Warning: Virus outbreak detected
		virusOutbreak = 450,

		// Error: Failed to send outbreak mail
		errSendingOutbreakMailFailed = 455,

		// Error: Failed to run handler script
		errRunningHandlerScriptFailed = 456,

		// Error: Failed to run end script
		errRunningEndScriptFailed = 457,

		// Error: Logging failed
		errLoggingFailed = 460,

		// Logging of disallowed content
		infoDisallowedContentAlert = 500,

		// Logging of suspicious content
		suspiciousContentAlert = 510,


		// INTERNAL

		// Unhandled exception occurred
		errUnhandledException = 600,

		// Internal Error
		errInternalError = 601,

		// Error: Error opening file
		errOpenFile = 603,

		// Error: Error reading file
		errReadFile = 604,

		// Error: Error writing file
		errWriteFile = 605,

		// Error: Error removing file
		errRemoveFile = 606,

		// Internal or Undefined Error
		errUndefinedError = 666,

		// Debugging messages
		infoDebugMessage = 777
	};
}
