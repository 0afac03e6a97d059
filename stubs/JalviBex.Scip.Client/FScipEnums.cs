// Stand-in for the vendor's scanning-engine client library (JalviBex.Scip.Client):
// the codes, options and data shared by the library and its callers.
using System;

namespace JalviBex.Scip.Client
{
    // One code, several names: eNoError/ERR_NONE/FSCIP_ERROR_SUCCESS/FSCIP_RC_OK are 0, eScipUnsupportedVersion is
    // FSCIP_RC_NOT_SUPPORTED, eUnknown is FSCIP_RC_UNKNOWN_ERROR. FSCIP_ERROR_* (003's BraveLixCommon) and
    // FSCIP_RC_* (004's BraveLixCommon) number the same codes n, each mapped to the HRESULT 0x80F00000 + n;
    // the library reports its own errors with the FSCIP_RC_* names.
    public enum FScipError : int
    {
        eNoError = 0,
        ERR_NONE = 0,
        FSCIP_ERROR_SUCCESS = 0,
        FSCIP_RC_OK = 0,

        eScipUnsupportedVersion = 33,
        eUnknown = 77,

        FSCIP_ERROR_OPERATION_NOT_PERMITTED = 1,
        FSCIP_ERROR_NO_SUCH_PROCESS = 2,
        FSCIP_ERROR_INTERRUPTED_SYSTEM_CALL = 3,
        FSCIP_ERROR_IO_ERROR = 4,
        FSCIP_ERROR_NO_SUCH_DEVICE_OR_ADDRESS = 5,
        FSCIP_ERROR_ARG_LIST_TOO_LONG = 6,
        FSCIP_ERROR_EXEC_FORMAT_ERROR = 7,
        FSCIP_ERROR_BAD_FILE_NUMBER = 8,
        FSCIP_ERROR_NO_CHILD_PROCESSES = 9,
        FSCIP_ERROR_OUT_OF_MEMORY = 10,
        FSCIP_ERROR_ACCESS_DENIED = 11,
        FSCIP_ERROR_BAD_ADDRESS = 12,
        FSCIP_ERROR_BLOCK_DEVICE_REQUIRED = 13,
        FSCIP_ERROR_MOUNT_DEVICE_BUSY = 14,
        FSCIP_ERROR_FILE_EXISTS = 15,
        FSCIP_ERROR_CROSS_DEVICE_LINK = 16,
        FSCIP_ERROR_NO_SUCH_DEVICE = 17,
        FSCIP_ERROR_NOT_A_DIRECTORY = 18,
        FSCIP_ERROR_IS_A_DIRECTORY = 19,
        FSCIP_ERROR_INVALID_ARGUMENT = 20,
        FSCIP_ERROR_TOO_MANY_OPEN_FILES_IN_SYSTEM = 21,
        FSCIP_ERROR_TOO_MANY_OPEN_FILES = 22,
        FSCIP_ERROR_NOT_A_TERMINAL_DEVICE = 23,
        FSCIP_ERROR_TEXT_FILE_BUSY = 24,
        FSCIP_ERROR_INVALID_FILE_SEEK = 25,
        FSCIP_ERROR_READ_ONLY_FILE_SYSTEM = 26,
        FSCIP_ERROR_TOO_MANY_LINKS = 27,
        FSCIP_ERROR_BROKEN_PIPE = 28,
        FSCIP_ERROR_MATH_ARGUMENT_OUT_OF_DOMAIN = 29,
        FSCIP_ERROR_MATH_RESULT_NOT_REPRESENTABLE = 30,
        FSCIP_ERROR_RESOURCE_DEADLOCK_WOULD_OCCUR = 31,
        FSCIP_ERROR_FILE_NAME_TOO_LONG = 32,
        FSCIP_ERROR_NO_MORE_RECORDS_AVAILABLE = 33,
        FSCIP_ERROR_FUNCTION_NOT_IMPLEMENTED = 34,
        FSCIP_ERROR_DIRECTORY_NOT_EMPTY = 35,
        FSCIP_ERROR_TOO_MANY_SYMBOLIC_LINK_LEVELS = 36,
        FSCIP_ERROR_WARNING_CANNOT_DELETE_ON_REBOOT = 77,

        FSCIP_RC_GENERAL_ERROR = 1,
        FSCIP_RC_OUT_OF_MEMORY = 2,
        FSCIP_RC_NOT_INITIALIZED = 3,
        FSCIP_RC_ALREADY_INITIALIZED = 4,
        FSCIP_RC_INVALID_CONTROL_ADDR = 5,
        FSCIP_RC_INVALID_CONFIG_PARAMETERS = 6,
        FSCIP_RC_REQ_QUEUE_FULL = 7,
        FSCIP_RC_INVALID_RESPONSE_TYPE = 8,
        FSCIP_RC_NETWORK_ERROR = 9,
        FSCIP_RC_SERVICE_TIMEOUT = 10,
        FSCIP_RC_SERVICE_NOT_RUNNING = 11,
        FSCIP_RC_DECODE_ERROR = 12,
        FSCIP_RC_ENCODE_ERROR = 13,
        FSCIP_RC_INVALID_URL = 14,
        FSCIP_RC_REMOTE_UAIS_FAIL = 15,
        FSCIP_RC_FILE_NOT_FOUND = 16,
        FSCIP_RC_ACCESS_DENIED = 17,
        FSCIP_RC_DISK_ERROR = 18,
        FSCIP_RC_RECURSIVE_ERROR = 19,
        FSCIP_RC_DISINFECTION_FAILED = 20,
        FSCIP_RC_DECOMPRESSION_DISABLED = 21,
        FSCIP_RC_DECOMPRESSION_FAILURE = 22,
        FSCIP_RC_UNRECOGNIZED_FORMAT = 23,
        FSCIP_RC_PASSWORD_PROTECTED = 24,
        FSCIP_RC_CANNOT_OPEN = 25,
        FSCIP_RC_CORRUPTED_FILES_DETECTED = 26,
        FSCIP_RC_DELETION_FAILED = 27,
        FSCIP_RC_INVALID_PARAMETERS = 28,
        FSCIP_RC_REQUEST_INTERRUPTED = 29,
        FSCIP_RC_TRUNCATED_OBJECT = 30,
        FSCIP_RC_OBJECT_TOO_LARGE = 31,
        FSCIP_RC_NO_DETECTIONS_ALLOWED = 32,
        FSCIP_RC_NOT_SUPPORTED = 33,
        FSCIP_RC_INVALID_HANDLE = 34,
        FSCIP_RC_BUFFER_TOO_SMALL = 35,
        FSCIP_RC_OBJECT_ENCRYPTED = 36,
        FSCIP_RC_UNKNOWN_ERROR = 77,
    }

    // The verdict of one scan. Names of one value mean the same verdict:
    //  0 clean, 1 infected, 2 disinfected (cleaned content returned), 3 deleted/replaced,
    //  4 passed with an archive warning (max nested, password protected, disallowed file inside),
    //  5 suspicious (proactive detection), 6 grayware, 7 infected and disinfectable, 8 quarantined,
    // -1 the scan failed.
    public enum FScipScanResultCode : int
    {
        ERROR = -1,
        SRC_FAILURE = -1,

        eNotInfected = 0,
        SRC_OKAY = 0,
        DETECTION_CLEAN = 0,
        CONTENT_IS_CLEAN = 0,

        FSCIP_RC_INFECTED = 1,
        DETECTION_VIRUS = 1,
        CONTENT_IS_INFECTED = 1,
        ReturnedFoundBad = 1,

        DETECTION_DISINFECTED = 2,
        ReturnedCleaned = 2,

        DETECTION_DELETED = 3,
        ReturnedReplaced = 3,

        SRC_ARCHIVE = 4,

        SRC_SUSPICIOUS = 5,
        CONTENT_IS_SUSPECTED = 5,

        SRC_GRAYWARE = 6,
        DETECTION_GRAYWARE = 6,
        CONTENT_IS_GREYWARE = 6,

        DETECTION_DISINFECTABLE = 7,

        SRC_QUARANTINED = 8,
    }

    // What the engine may do with the content besides scanning it.
    public enum FScipScanType : int
    {
        ScanOnly = 0,
        ScanAndDisinfect = 1,
    }

    // Which way the scanned object travels.
    public enum FScipDirectionFlag : int
    {
        Unknown = 0,
        Inbound = 1,
        Outbound = 2,
        Internal = 3,
    }

    // Whether the engine hands a detected object to the caller's Quarantine().
    public enum FScipQuarantine : int
    {
        DontQuarantine = 0,
        QuarantineDetected = 1,
    }

    // Options of fscipSetLibraryOptions(), given as option/value pairs ended by OPT_END.
    public enum FScipLibOptions : int
    {
        OPT_END = 0,
        OPT_DIRECT_MODE,
        OPT_LOAD_SHARING_METHOD,
        OPT_SHARED_MEMORY_DATA_SIZE,
        OPT_DEBUG,
        OPT_RESTORE_CONN_INTERVAL,
        OPT_SCAN_CONTENT_TIMEOUT,
        OPT_SCIP_OP_TIMEOUT,
        OPT_LIST_CLIENTS_TIMEOUT,
        OPT_TEMP_DIR,
    }

    // Version data filled by fscipLibraryInit().
    public struct FSCIPCDATA
    {
        public UInt16 version;
        public UInt16 highest_version;
    }

    public class FScipException : Exception
    {
        private FScipError m_errorCode;

        public FScipException(FScipError errorCode, string message)
            : base(message)
        {
            m_errorCode = errorCode;
        }

        public FScipError ErrorCode
        {
            get { return m_errorCode; }
        }
    }
}
