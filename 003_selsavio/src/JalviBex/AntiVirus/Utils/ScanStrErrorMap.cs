/*
 * Holds fixed human-readable text for scan results and scan errors as compile-time string
 * constants. The struct has no instance state, so callers read each message through the type name
 * without creating a value.
 */
namespace JalviBex.AntiVirus.Utils
{
	/// <summary>
	/// Because these are const, their text is copied into any assembly that uses them at compile
	/// time, so changing a message needs the dependent code to be recompiled.
	/// </summary>
	public struct ScanStrErrorMap
	{
		/// <summary>
		/// The first five messages follow the same order as SrcErrorEnum from seEvtScanFailed to
		/// seEvtDecodingError.
		/// </summary>
		public const string SCANRSTR_FAILED = "Scan failed";
		public const string SCANRSTR_TIMEOUT = "Scan timeout";
		public const string SCANRSTR_ENGINE_MALFUNCTION = "One of scan engines malfunctions";
		public const string SCANRSTR_NO_SCAN_ENGINES = "No scanning engines available";
		public const string SCANRSTR_DECODING_ERROR = "Disassembling failed. Email message format or encoding is invalid";
		/// <summary>
		/// Unlike the failure messages above, this one reports a passing result.
		/// </summary>
		public const string SCANRSTR_CLEAN = "Clean";
		public const string SCANRSTR_DISINFECTED = "File was disinfected";
		public const string SCANRSTR_NESTING_EXCEED = "Exceeded maximum nesting level";
		public const string SCANRSTR_PSWD_PROTECTED = "Password protected archive";
		public const string SCANRSTR_TOO_BIG_COMPRESSION = "Too high compression ratio. Archive might be broken";
		public const string SCANRSTR_NO_SCAN_REQUIRED = "No scanning required. Safe file type";
		public const string SCANRSTR_TOOLONG_FILENAME = "Too long filename inside archive";
		public const string SCANRSTR_PARTIAL_MAIL = "Partial email messages are not allowed";
		public const string SCANRSTR_SUSPICIOUS_MAIL = "Email message is found suspicious";

		/// <summary>
		/// Each conflict or header message starts with the exact SCANRSTR_SUSPICIOUS_MAIL text plus
		/// a reason, so a prefix match on that text also matches these.
		/// </summary>
		public const string SCANRSTR_CONFLICT_CONTENT_TYPE = "Email message is found suspicious. Conflicting content types";
		public const string SCANRSTR_CONFLICT_CONTENT_DISPOSITION = "Email message is found suspicious. Conflicting content dispositions";
		public const string SCANRSTR_CONFLICT_FILENAME = "Email message is found suspicious. Conflicting attachment names";
		public const string SCANRSTR_CONFLICT_CONTENT_ENCODING = "Email message is found suspicious. Conflicting content encodings";
		public const string SCANRSTR_CONFLICT_MIME_BOUNDARY = "Email message is found suspicious. Conflicting MIME boundaries";
		public const string SCANRSTR_SUSP_FIELD_CONTENT = "Email message is found suspicious. Malformed header field";
		public const string SCANRSTR_SUSP_TOO_LONG_FIELD = "Email message is found suspicious. Too long header field";
	}
}
