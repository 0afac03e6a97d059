/*
 * Collects shared definitions for working with the scanning client. These are a callback for
 * reporting connection events, HRESULT-style status codes, wait limits, event kinds, the interface
 * a scanned object exposes, and library-loading flags. Through the interface, a caller can name an
 * object and its source and destination, supply its scan settings, read and write its bytes by
 * offset, and handle quarantine and server choice.
 */
using System;

using JalviBex.Scip.Client;

namespace JalviBex.AntiVirus.Utils
{
	public delegate void ReportEventCallBack(BraveLixEvents wType, FScipError fsciprc, string s1, string s2);

	internal struct HResult
	{
		public const int S_OK = 0;
		/// <summary>
		/// These hex values set the high bit and exceed int.MaxValue, so they need unchecked casts;
		/// as int they are negative, which lets "code &lt; 0" detect any failure.
		/// </summary>
		public const int E_FAIL = unchecked((int)0x80004005);
		public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
		public const int E_INVALIDARG = unchecked((int)0x80070057);
		public const int E_SHUTDOWN = unchecked((int)0x8007045B);


		public const int FSCIPC_NOERROR = 0;
		/// <summary>
		/// Client codes share the 0x80F0 high word and differ in the low word, from 0x01 to 0x24,
		/// plus 0x4D.
		/// </summary>
		public const int FSCIPC_INVALID_FUNCTION = unchecked((int)0x80F00001);
		public const int FSCIPC_INVALID_PARAM = unchecked((int)0x80F00002);
		public const int FSCIPC_INTERNAL_ERROR = unchecked((int)0x80F00003);
		public const int FSCIPC_VER_NOT_SUPPORTED = unchecked((int)0x80F00004);
		public const int FSCIPC_NOT_INITIALIZED = unchecked((int)0x80F00005);
		public const int FSCIPC_WRONG_PROTO_VERSION = unchecked((int)0x80F00006);
		public const int FSCIPC_MEMORY_ERROR = unchecked((int)0x80F00007);
		public const int FSCIPC_FAILED_SERVER_CONNECT = unchecked((int)0x80F00008);
		public const int FSCIPC_WAIT_TIMEOUT = unchecked((int)0x80F00009);
		public const int FSCIPC_FAILED_REQUEST_SEND = unchecked((int)0x80F0000A);
		public const int FSCIPC_FAILED_RESPONSE_RECV = unchecked((int)0x80F0000B);
		public const int FSCIPC_INVALID_RESPONSE = unchecked((int)0x80F0000C);
		public const int FSCIPC_INVALID_RESPONSE_CODE = unchecked((int)0x80F0000D);
		public const int FSCIPC_TOO_MANY_CLIENTS = unchecked((int)0x80F0000E);
		public const int FSCIPC_TOO_MANY_TRANSACTIONS = unchecked((int)0x80F0000F);
		public const int FSCIPC_INVALID_CLIENT = unchecked((int)0x80F00010);
		public const int FSCIPC_INVALID_TRANSACTION = unchecked((int)0x80F00011);
		public const int FSCIPC_FAILED_FILE_OPEN = unchecked((int)0x80F00012);
		public const int FSCIPC_FAILED_FILE_READ = unchecked((int)0x80F00013);
		public const int FSCIPC_FAILED_FILE_WRITE = unchecked((int)0x80F00014);
		public const int FSCIPC_TRANS_INPROGRESS = unchecked((int)0x80F00015);
		public const int FSCIPC_FILE_EXIST = unchecked((int)0x80F00016);
		public const int FSCIPC_TOO_MANY_FILES = unchecked((int)0x80F00017);
		public const int FSCIPC_FILE_NOT_FOUND = unchecked((int)0x80F00018);
		public const int FSCIPC_NO_SPACE = unchecked((int)0x80F00019);
		public const int FSCIPC_SERVER_DOWN = unchecked((int)0x80F0001A);
		public const int FSCIPC_REQ_NOT_ACCEPT = unchecked((int)0x80F0001B);
		public const int FSCIPC_CONNECTION_ABORTED = unchecked((int)0x80F0001C);
		public const int FSCIPC_CONNECTION_REFUSED = unchecked((int)0x80F0001D);
		public const int FSCIPC_CONNECTION_RESET = unchecked((int)0x80F0001E);
		public const int FSCIPC_TRANSPORT_INIT_ERROR = unchecked((int)0x80F0001F);
		public const int FSCIPC_TRANSPORT_WRITE_FAULT = unchecked((int)0x80F00020);
		public const int FSCIPC_TRANSPORT_READ_FAULT = unchecked((int)0x80F00021);
		public const int FSCIPC_TRANSPORT_DOWN = unchecked((int)0x80F00022);
		public const int FSCIPC_TRANS_DROPPED = unchecked((int)0x80F00023);
		public const int FSCIPC_OPERATION_PENDING = unchecked((int)0x80F00024);
		/// <summary>
		/// Masking the low word, 0x80F0004D &amp; 0xFFFF, gives 0x4D, the value of
		/// BraveLixError.FSCIPC_SRC_ERROR.
		/// </summary>
		public const int FSCIPC_SRC_ERROR = unchecked((int)0x80F0004D);
	}

	internal struct BraveLixConstants
	{
		/// <summary>
		/// The limits scale up: START_INTERACTION_TIMEOUT is 60 times STOP_CHECKING_TIMEOUT, and
		/// FSCIP_MAX_WAIT_TIMEOUT is 10 times START_INTERACTION_TIMEOUT.
		/// </summary>
		public const int STOP_CHECKING_TIMEOUT = 3000;
		public const int START_INTERACTION_TIMEOUT = 180000;
		public const int FSCIP_MAX_WAIT_TIMEOUT = 1800000;
		public const string DEF_SCIP_SERVICE = "18971";
	}

	internal enum BraveLixError
	{
		FSCIPC_SRC_ERROR = 0x4D,
	}

	public enum BraveLixEvents
	{
		/// <summary>
		/// Numbering starts at 1, so a zero value matches no event; the others follow as 2 to 5.
		/// </summary>
		SM_EVENT_ConnectionEstablished = 1,
		SM_EVENT_errConnectServer,
		SM_EVENT_warnSwitchServer,
		SM_EVENT_errNoMoreServer,
		SM_EVENT_err
	}

	public interface SM_CONTEXT_IF
	{
		string	GetName();			// Object name

		string	GetSource();		// Where does an object lay?

		string	GetDestination();	// Where the object goes?

		/// <summary>
		/// The scan type is returned while direction and quarantine come back through ref
		/// parameters, so callers must pass initialized variables.
		/// </summary>
		FScipScanType GetScanningParams
		(
			ref FScipDirectionFlag puDirection,
			ref FScipQuarantine puQuarantine
		);
		string	GetScanOptions();


		/// <summary>
		/// Offsets and sizes are ulong, but the buffer is an ordinary array, so the size passed
		/// should not exceed pvBuffer.Length. The count actually moved comes back through the ref
		/// argument, not the int result.
		/// </summary>
		int ReadStream(ulong ulPos, byte[] pvBuffer, ulong ulBufferSize, ref ulong pulSizeRead);
		int NewStream();
		int WriteStream(ulong ulPos, byte[] pvBuffer, ulong ulDataSize, ref ulong pulSizeWritten);

		void Quarantine(FScipScanResultCode ulInfType, string pszInfName, string pszServerName);
		void SetServer(string pszServerName);
	}

	/// <summary>
	/// The values are distinct powers of two, so they combine with bitwise OR; for example, 0x2 |
	/// 0x8 gives 0xA. Without [Flags], such combinations print as plain numbers.
	/// </summary>
	public enum LoadLibraryExFlags
	{
		DONT_RESOLVE_DLL_REFERENCES = 0x1,
		LOAD_LIBRARY_AS_DATAFILE = 0x2,
		LOAD_WITH_ALTERED_SEARCH_PATH = 0x8,
		LOAD_IGNORE_CODE_AUTHZ_LEVEL = 0x10
	}
}
