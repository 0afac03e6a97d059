/*
 * Declares the shared vocabulary for a client of a scanning service, with no behavior of its own:
 * a callback signature and its event kinds, DLL-loading flag bits, timeouts, a table of status
 * codes, and the interface a scan context implements. The callback pairs a BraveLixEvents value
 * with an FScipError and two strings. The context interface supplies names, scan parameters and
 * random-access stream reads and writes.
 */
namespace JalviBex.AntiVirus.Utils
{
    using JalviBex.Scip.Client;
    using Microsoft.Win32;

    /// <summary>
    /// Each call carries one event kind, an error value and two free-form strings.
    /// </summary>
    public delegate void ReportEventCallBack (
        BraveLixEvents wType, FScipError fsciprc, 
        string s1, string s2);

    /// <summary>
    /// Numbering starts at 1, so default(BraveLixEvents), which is 0, matches no named member and
    /// can mark an unset event.
    /// </summary>
    public enum BraveLixEvents
    {
        SM_EVENT_ConnectionEstablished = 1,
        SM_EVENT_errConnectServer      = 2,
        SM_EVENT_warnSwitchServer      = 3,
        SM_EVENT_errNoMoreServer       = 4,
        SM_EVENT_err                   = 5,
    }

    /// <summary>
    /// Each member is a distinct bit with the same value as the Win32 LoadLibraryEx flag of that
    /// name, so values can be OR-ed together.
    /// </summary>
    public enum LoadLibraryExFlags
    {
        DONT_RESOLVE_DLL_REFERENCES = 0x00000001,
        LOAD_LIBRARY_AS_DATAFILE = 0x00000002,
        LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008,
        LOAD_IGNORE_CODE_AUTHZ_LEVEL = 0x00000010
    }

    /// <summary>
    /// 77 is 0x4D, the low word of HResult.FSCIPC_SRC_ERROR, so this plain number and that full
    /// code describe the same condition.
    /// </summary>
    internal enum BraveLixError : int
    {
        FSCIPC_SRC_ERROR = 77,
    }

    /// <summary>
    /// The timeouts are in milliseconds and rise from 3 s to 3 min to 30 min.
    /// </summary>
    internal struct BraveLixConstants
    {
        public const int STOP_CHECKING_TIMEOUT  =  3000;   // 3 seconds
        public const int START_INTERACTION_TIMEOUT  =  180000;  // 3 minutes
        public const int FSCIP_MAX_WAIT_TIMEOUT =  1800000; // 30 minutes 
        /// <summary>
        /// Held as a string, not an int, so callers get text and must parse it if they need a
        /// number.
        /// </summary>
        public const string DEF_SCIP_SERVICE    =  "18971"; 
    }

    /// <summary>
    /// Constants live in a struct so that code can name them as HResult.X without an instance.
    /// </summary>
    internal struct HResult
    {
        /// <summary>
        /// The literals are longs, and values at or above 0x80000000 overflow int, so unchecked is
        /// needed. For example, 0x80004005 becomes the negative int -2147467259, which keeps the
        /// sign-bit-means-failure test working.
        /// </summary>
        public const int S_OK                       = unchecked((int)0x00000000L);
        public const int E_FAIL                     = unchecked((int)0x80004005L);
        public const int E_UNEXPECTED               = unchecked((int)0x8000FFFFL);
        public const int E_INVALIDARG               = unchecked((int)0x80070057L);
        public const int E_SHUTDOWN                 = unchecked((int)0x8007045BL);

        /// <summary>
        /// Every failure code below shares the high word 0x80F0, with a low word counting up from 1
        /// to 0x24. Success is 0, the same as S_OK.
        /// </summary>
        public const int FSCIPC_NOERROR             = unchecked((int)0x00000000L);   
        public const int FSCIPC_INVALID_FUNCTION    = unchecked((int)0x80F00001L);   
        public const int FSCIPC_INVALID_PARAM       = unchecked((int)0x80F00002L);    
        public const int FSCIPC_INTERNAL_ERROR      = unchecked((int)0x80F00003L);    
        public const int FSCIPC_VER_NOT_SUPPORTED   = unchecked((int)0x80F00004L);    
        public const int FSCIPC_NOT_INITIALIZED     = unchecked((int)0x80F00005L);    
        public const int FSCIPC_WRONG_PROTO_VERSION = unchecked((int)0x80F00006L);     
        public const int FSCIPC_MEMORY_ERROR        = unchecked((int)0x80F00007L);    
        public const int FSCIPC_FAILED_SERVER_CONNECT  = unchecked((int)0x80F00008L);    
        public const int FSCIPC_WAIT_TIMEOUT        = unchecked((int)0x80F00009L);    
        public const int FSCIPC_FAILED_REQUEST_SEND = unchecked((int)0x80F0000aL);    
        public const int FSCIPC_FAILED_RESPONSE_RECV   = unchecked((int)0x80F0000bL);    
        public const int FSCIPC_INVALID_RESPONSE       = unchecked((int)0x80F0000cL);    
        public const int FSCIPC_INVALID_RESPONSE_CODE  = unchecked((int)0x80F0000dL);    
        public const int FSCIPC_TOO_MANY_CLIENTS    = unchecked((int)0x80F0000eL);    
        public const int FSCIPC_TOO_MANY_TRANSACTIONS  = unchecked((int)0x80F0000fL);    
        public const int FSCIPC_INVALID_CLIENT         = unchecked((int)0x80F00010L);    
        public const int FSCIPC_INVALID_TRANSACTION    = unchecked((int)0x80F00011L);    
        public const int FSCIPC_FAILED_FILE_OPEN    = unchecked((int)0x80F00012L);    
        public const int FSCIPC_FAILED_FILE_READ    = unchecked((int)0x80F00013L);    
        public const int FSCIPC_FAILED_FILE_WRITE      = unchecked((int)0x80F00014L);    
        public const int FSCIPC_TRANS_INPROGRESS    = unchecked((int)0x80F00015L);    
        public const int FSCIPC_FILE_EXIST          = unchecked((int)0x80F00016L);    
        public const int FSCIPC_TOO_MANY_FILES      = unchecked((int)0x80F00017L);    
        public const int FSCIPC_FILE_NOT_FOUND      = unchecked((int)0x80F00018L); 
        public const int FSCIPC_NO_SPACE            = unchecked((int)0x80F00019L);    
        public const int FSCIPC_SERVER_DOWN            = unchecked((int)0x80F0001aL);    
        public const int FSCIPC_REQ_NOT_ACCEPT      = unchecked((int)0x80F0001bL);    
        public const int FSCIPC_CONNECTION_ABORTED  = unchecked((int)0x80F0001cL);    
        public const int FSCIPC_CONNECTION_REFUSED  = unchecked((int)0x80F0001dL);    
        public const int FSCIPC_CONNECTION_RESET    = unchecked((int)0x80F0001eL);    
        public const int FSCIPC_TRANSPORT_INIT_ERROR   = unchecked((int)0x80F0001fL); 
        public const int FSCIPC_TRANSPORT_WRITE_FAULT  = unchecked((int)0x80F00020L);    
        public const int FSCIPC_TRANSPORT_READ_FAULT= unchecked((int)0x80F00021L);    
        public const int FSCIPC_TRANSPORT_DOWN         = unchecked((int)0x80F00022L);    
        public const int FSCIPC_TRANS_DROPPED       = unchecked((int)0x80F00023L);     
        public const int FSCIPC_OPERATION_PENDING   = unchecked((int)0x80F00024L);    
        /// <summary>
        /// This code breaks the run at 0x4D, and that low word is 77.
        /// </summary>
        public const int FSCIPC_SRC_ERROR           = unchecked((int)0x80F0004DL); 
    }
    
    /// <summary>
    /// Every member is a query or an I/O call. Nothing here sets the order of calls, apart from
    /// what implementers choose to enforce.
    /// </summary>
    public interface SM_CONTEXT_IF
    {
        string GetName                    ();
        string GetSource                  ();
        string GetDestination             ();
        /// <summary>
        /// Returns the scan type and sends direction and quarantine settings back through the two
        /// ref parameters. C# needs callers to assign both before the call.
        /// </summary>
        FScipScanType GetScanningParams     (
            ref FScipDirectionFlag puDirection,
            ref FScipQuarantine puQuarantine
        );
        string GetScanOptions             ();
        
        /// <summary>
        /// Reads up to ulBufferSize bytes from offset ulPos into pvBuffer. The count actually read
        /// comes back through pulSizeRead, and the int return is a status.
        /// </summary>
        int   ReadStream                  (
            ulong  ulPos,
            byte[] pvBuffer,
            ulong  ulBufferSize,
            ref ulong pulSizeRead
        );
        int   NewStream                   ();
        /// <summary>
        /// Mirrors ReadStream: it writes ulDataSize bytes at ulPos and reports the number written
        /// through pulSizeWritten.
        /// </summary>
        int   WriteStream                 (
            ulong  ulPos,
            byte[] pvBuffer,
            ulong  ulDataSize,
            ref ulong pulSizeWritten
        );

        /// <summary>
        /// Gets the result code, the name of the detected item and the server that reported it.
        /// </summary>
        void Quarantine                   (
           FScipScanResultCode ulInfType,
           string pszInfName,
           string pszServerName
        );           
        /// <summary>
        /// Lets the context record which server is handling it.
        /// </summary>
        void  SetServer                   (
            string pszServerName
        );
    };
}
