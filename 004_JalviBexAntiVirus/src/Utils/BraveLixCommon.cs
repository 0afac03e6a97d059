/*
 * Translates between the FScipError result codes of the scan client library and 32-bit
 * HRESULT-style integers, in both directions. Each failure code becomes 0x80F0 in the high word
 * with its own number in the low word, and success becomes 0. The reverse switch lists the same 38
 * pairs, so any code run through MAKE_FSCIP_HERR and then FSCIPRC_FROM_HRESULT comes back
 * unchanged. The methods are static and keep no state, so they can be called from any thread with
 * no setup.
 */
using JalviBex.AntiVirus.Utils;
using JalviBex.Scip.Client;

namespace JalviBex.AntiVirus.Utils
{
  /// <summary>
  /// Has no instance members; all three methods are static and called on the type.
  /// </summary>
  class BraveLixCommon
  {
    /// <summary>
    /// Maps an FScipError to its HRESULT with one switch case per known code. Every failure result
    /// is negative as an int because bit 31, the HRESULT failure bit, is set; for example
    /// FSCIP_RC_SERVICE_TIMEOUT gives 0x80F0000A, which reads as -2131754998.
    /// </summary>
    public static int MAKE_FSCIP_HERR(FScipError rc)
    {
      switch (rc)
      {
        // The hex constants are above int.MaxValue, so unchecked is needed for the cast to
        // compile; it reinterprets the same 32 bits as a signed int rather than raising an
        // overflow error.
        case FScipError.FSCIP_RC_OK:                           return 0; // S_OK
        // Low words run from 0x01 to 0x24 in this order, GENERAL_ERROR through OBJECT_ENCRYPTED;
        // adding a code here means choosing a low word and adding the matching case to
        // FSCIPRC_FROM_HRESULT as well, or the round trip breaks.
        case FScipError.FSCIP_RC_GENERAL_ERROR:                return unchecked((int)0x80F00001); // E_FSCIP_RC_GENERAL_ERROR
        case FScipError.FSCIP_RC_OUT_OF_MEMORY:                return unchecked((int)0x80F00002); // E_FSCIP_RC_OUT_OF_MEMORY
        case FScipError.FSCIP_RC_NOT_INITIALIZED:              return unchecked((int)0x80F00003); // E_FSCIP_RC_NOT_INITIALIZED
        case FScipError.FSCIP_RC_ALREADY_INITIALIZED:          return unchecked((int)0x80F00004); // E_FSCIP_RC_ALREADY_INITIALIZED
        case FScipError.FSCIP_RC_INVALID_CONTROL_ADDR:         return unchecked((int)0x80F00005); // E_FSCIP_RC_INVALID_CONTROL_ADDR
        case FScipError.FSCIP_RC_INVALID_CONFIG_PARAMETERS:    return unchecked((int)0x80F00006); // E_FSCIP_RC_INVALID_CONFIG_PARAMETERS
        case FScipError.FSCIP_RC_REQ_QUEUE_FULL:               return unchecked((int)0x80F00007); // E_FSCIP_RC_REQ_QUEUE_FULL
        case FScipError.FSCIP_RC_INVALID_RESPONSE_TYPE:        return unchecked((int)0x80F00008); // E_FSCIP_RC_INVALID_RESPONSE_TYPE
        case FScipError.FSCIP_RC_NETWORK_ERROR:                return unchecked((int)0x80F00009); // E_FSCIP_RC_NETWORK_ERROR
        case FScipError.FSCIP_RC_SERVICE_TIMEOUT:              return unchecked((int)0x80F0000A); // E_FSCIP_RC_SERVICE_TIMEOUT
        case FScipError.FSCIP_RC_SERVICE_NOT_RUNNING:          return unchecked((int)0x80F0000B); // E_FSCIP_RC_SERVICE_NOT_RUNNING
        case FScipError.FSCIP_RC_DECODE_ERROR:                 return unchecked((int)0x80F0000C); // E_FSCIP_RC_DECODE_ERROR
        case FScipError.FSCIP_RC_ENCODE_ERROR:                 return unchecked((int)0x80F0000D); // E_FSCIP_RC_ENCODE_ERROR
        case FScipError.FSCIP_RC_INVALID_URL:                  return unchecked((int)0x80F0000E); // E_FSCIP_RC_INVALID_URL
        case FScipError.FSCIP_RC_REMOTE_UAIS_FAIL:             return unchecked((int)0x80F0000F); // E_FSCIP_RC_REMOTE_UAIS_FAIL
        case FScipError.FSCIP_RC_FILE_NOT_FOUND:               return unchecked((int)0x80F00010); // E_FSCIP_RC_FILE_NOT_FOUND
        case FScipError.FSCIP_RC_ACCESS_DENIED:                return unchecked((int)0x80F00011); // E_FSCIP_RC_ACCESS_DENIED
        case FScipError.FSCIP_RC_DISK_ERROR:                   return unchecked((int)0x80F00012); // E_FSCIP_RC_DISK_ERROR
        case FScipError.FSCIP_RC_RECURSIVE_ERROR:              return unchecked((int)0x80F00013); // E_FSCIP_RC_RECURSIVE_ERROR
        case FScipError.FSCIP_RC_DISINFECTION_FAILED:          return unchecked((int)0x80F00014); // E_FSCIP_RC_DISINFECTION_FAILED
        case FScipError.FSCIP_RC_DECOMPRESSION_DISABLED:       return unchecked((int)0x80F00015); // E_FSCIP_RC_DECOMPRESSION_DISABLED
        case FScipError.FSCIP_RC_DECOMPRESSION_FAILURE:        return unchecked((int)0x80F00016); // E_FSCIP_RC_DECOMPRESSION_FAILURE
        case FScipError.FSCIP_RC_UNRECOGNIZED_FORMAT:          return unchecked((int)0x80F00017); // E_FSCIP_RC_UNRECOGNIZED_FORMAT
        case FScipError.FSCIP_RC_PASSWORD_PROTECTED:           return unchecked((int)0x80F00018); // E_FSCIP_RC_PASSWORD_PROTECTED
        case FScipError.FSCIP_RC_CANNOT_OPEN:                  return unchecked((int)0x80F00019); // E_FSCIP_RC_CANNOT_OPEN
        case FScipError.FSCIP_RC_CORRUPTED_FILES_DETECTED:     return unchecked((int)0x80F0001A); // E_FSCIP_RC_CORRUPTED_FILES_DETECTED
        case FScipError.FSCIP_RC_DELETION_FAILED:              return unchecked((int)0x80F0001B); // E_FSCIP_RC_DELETION_FAILED
        case FScipError.FSCIP_RC_INVALID_PARAMETERS:           return unchecked((int)0x80F0001C); // E_FSCIP_RC_INVALID_PARAMETERS
        case FScipError.FSCIP_RC_REQUEST_INTERRUPTED:          return unchecked((int)0x80F0001D); // E_FSCIP_RC_REQUEST_INTERRUPTED
        case FScipError.FSCIP_RC_TRUNCATED_OBJECT:             return unchecked((int)0x80F0001E); // E_FSCIP_RC_TRUNCATED_OBJECT
        case FScipError.FSCIP_RC_OBJECT_TOO_LARGE:             return unchecked((int)0x80F0001F); // E_FSCIP_RC_OBJECT_TOO_LARGE
        case FScipError.FSCIP_RC_NO_DETECTIONS_ALLOWED:        return unchecked((int)0x80F00020); // E_FSCIP_RC_NO_DETECTIONS_ALLOWED
        case FScipError.FSCIP_RC_NOT_SUPPORTED:                return unchecked((int)0x80F00021); // E_FSCIP_RC_NOT_SUPPORTED
        case FScipError.FSCIP_RC_INVALID_HANDLE:               return unchecked((int)0x80F00022); // E_FSCIP_RC_INVALID_HANDLE
        case FScipError.FSCIP_RC_BUFFER_TOO_SMALL:             return unchecked((int)0x80F00023); // E_FSCIP_RC_BUFFER_TOO_SMALL
        case FScipError.FSCIP_RC_OBJECT_ENCRYPTED:             return unchecked((int)0x80F00024); // E_FSCIP_RC_OBJECT_ENCRYPTED
        // UNKNOWN_ERROR sits apart at low word 0x4D, so the numbers 0x25 to 0x4C are not used by
        // this table and a new code given one of them will not clash.
        case FScipError.FSCIP_RC_UNKNOWN_ERROR:                return unchecked((int)0x80F0004D); // E_FSCIP_RC_UNKNOWN_ERROR
      }

      // Reached only for an FScipError value with no case above, such as an integer cast to the
      // enum; it yields 0, so callers will read that value as success.
      return 0; // S_OK
    }

    /// <summary>
    /// Gives the same result as MAKE_FSCIP_HERR for every input: the early return covers
    /// FSCIP_RC_OK, which the switch would map to 0 anyway, and every other value, unlisted ones
    /// included, goes through the switch.
    /// </summary>
    public static int HRESULT_FROM_FSCIPRC(FScipError rc)
    {
      if (rc == FScipError.FSCIP_RC_OK)
        return 0;

      return MAKE_FSCIP_HERR(rc);
    }

    /// <summary>
    /// Inverse of MAKE_FSCIP_HERR: matches the int against the same 38 constants and returns the
    /// enum value that produced it. An input with no case falls through to the sign test at the end
    /// instead of throwing. For example 0x80F00011, seen as the int -2131754991, matches the
    /// ACCESS_DENIED case.
    /// </summary>
    public static FScipError FSCIPRC_FROM_HRESULT(int errorCode)
    {
      switch (errorCode)
      {
        case 0:                                       return FScipError.FSCIP_RC_OK;                           // S_OK
        case unchecked((int)0x80F00001):              return FScipError.FSCIP_RC_GENERAL_ERROR; // E_FSCIP_RC_GENERAL_ERROR
        case unchecked((int)0x80F00002):              return FScipError.FSCIP_RC_OUT_OF_MEMORY; // E_FSCIP_RC_OUT_OF_MEMORY
        case unchecked((int)0x80F00003):              return FScipError.FSCIP_RC_NOT_INITIALIZED; // E_FSCIP_RC_NOT_INITIALIZED
        case unchecked((int)0x80F00004):              return FScipError.FSCIP_RC_ALREADY_INITIALIZED; // E_FSCIP_RC_ALREADY_INITIALIZED
        case unchecked((int)0x80F00005):              return FScipError.FSCIP_RC_INVALID_CONTROL_ADDR; // E_FSCIP_RC_INVALID_CONTROL_ADDR
        case unchecked((int)0x80F00006):              return FScipError.FSCIP_RC_INVALID_CONFIG_PARAMETERS; // E_FSCIP_RC_INVALID_CONFIG_PARAMETERS
        case unchecked((int)0x80F00007):              return FScipError.FSCIP_RC_REQ_QUEUE_FULL; // E_FSCIP_RC_REQ_QUEUE_FULL
        case unchecked((int)0x80F00008):              return FScipError.FSCIP_RC_INVALID_RESPONSE_TYPE; // E_FSCIP_RC_INVALID_RESPONSE_TYPE
        case unchecked((int)0x80F00009):              return FScipError.FSCIP_RC_NETWORK_ERROR; // E_FSCIP_RC_NETWORK_ERROR
        case unchecked((int)0x80F0000A):              return FScipError.FSCIP_RC_SERVICE_TIMEOUT; // E_FSCIP_RC_SERVICE_TIMEOUT
        case unchecked((int)0x80F0000B):              return FScipError.FSCIP_RC_SERVICE_NOT_RUNNING; // E_FSCIP_RC_SERVICE_NOT_RUNNING
        case unchecked((int)0x80F0000C):              return FScipError.FSCIP_RC_DECODE_ERROR; // E_FSCIP_RC_DECODE_ERROR
        case unchecked((int)0x80F0000D):              return FScipError.FSCIP_RC_ENCODE_ERROR; // E_FSCIP_RC_ENCODE_ERROR
        case unchecked((int)0x80F0000E):              return FScipError.FSCIP_RC_INVALID_URL; // E_FSCIP_RC_INVALID_URL
        case unchecked((int)0x80F0000F):              return FScipError.FSCIP_RC_REMOTE_UAIS_FAIL; // E_FSCIP_RC_REMOTE_UAIS_FAIL
        case unchecked((int)0x80F00010):              return FScipError.FSCIP_RC_FILE_NOT_FOUND; // E_FSCIP_RC_FILE_NOT_FOUND
        case unchecked((int)0x80F00011):              return FScipError.FSCIP_RC_ACCESS_DENIED; // E_FSCIP_RC_ACCESS_DENIED
        case unchecked((int)0x80F00012):              return FScipError.FSCIP_RC_DISK_ERROR; // E_FSCIP_RC_DISK_ERROR
        case unchecked((int)0x80F00013):              return FScipError.FSCIP_RC_RECURSIVE_ERROR; // E_FSCIP_RC_RECURSIVE_ERROR
        case unchecked((int)0x80F00014):              return FScipError.FSCIP_RC_DISINFECTION_FAILED; // E_FSCIP_RC_DISINFECTION_FAILED
        case unchecked((int)0x80F00015):              return FScipError.FSCIP_RC_DECOMPRESSION_DISABLED; // E_FSCIP_RC_DECOMPRESSION_DISABLED
        case unchecked((int)0x80F00016):              return FScipError.FSCIP_RC_DECOMPRESSION_FAILURE; // E_FSCIP_RC_DECOMPRESSION_FAILURE
        case unchecked((int)0x80F00017):              return FScipError.FSCIP_RC_UNRECOGNIZED_FORMAT; // E_FSCIP_RC_UNRECOGNIZED_FORMAT
        case unchecked((int)0x80F00018):              return FScipError.FSCIP_RC_PASSWORD_PROTECTED; // E_FSCIP_RC_PASSWORD_PROTECTED
        case unchecked((int)0x80F00019):              return FScipError.FSCIP_RC_CANNOT_OPEN; // E_FSCIP_RC_CANNOT_OPEN
        case unchecked((int)0x80F0001A):              return FScipError.FSCIP_RC_CORRUPTED_FILES_DETECTED; // E_FSCIP_RC_CORRUPTED_FILES_DETECTED
        case unchecked((int)0x80F0001B):              return FScipError.FSCIP_RC_DELETION_FAILED; // E_FSCIP_RC_DELETION_FAILED
        case unchecked((int)0x80F0001C):              return FScipError.FSCIP_RC_INVALID_PARAMETERS; // E_FSCIP_RC_INVALID_PARAMETERS
        case unchecked((int)0x80F0001D):              return FScipError.FSCIP_RC_REQUEST_INTERRUPTED; // E_FSCIP_RC_REQUEST_INTERRUPTED
        case unchecked((int)0x80F0001E):              return FScipError.FSCIP_RC_TRUNCATED_OBJECT; // E_FSCIP_RC_TRUNCATED_OBJECT
        case unchecked((int)0x80F0001F):              return FScipError.FSCIP_RC_OBJECT_TOO_LARGE; // E_FSCIP_RC_OBJECT_TOO_LARGE
        case unchecked((int)0x80F00020):              return FScipError.FSCIP_RC_NO_DETECTIONS_ALLOWED; // E_FSCIP_RC_NO_DETECTIONS_ALLOWED
        case unchecked((int)0x80F00021):              return FScipError.FSCIP_RC_NOT_SUPPORTED; // E_FSCIP_RC_NOT_SUPPORTED
        case unchecked((int)0x80F00022):              return FScipError.FSCIP_RC_INVALID_HANDLE; // E_FSCIP_RC_INVALID_HANDLE
        case unchecked((int)0x80F00023):              return FScipError.FSCIP_RC_BUFFER_TOO_SMALL; // E_FSCIP_RC_BUFFER_TOO_SMALL
        case unchecked((int)0x80F00024):              return FScipError.FSCIP_RC_OBJECT_ENCRYPTED; // E_FSCIP_RC_OBJECT_ENCRYPTED
        case unchecked((int)0x80F0004D):              return FScipError.FSCIP_RC_UNKNOWN_ERROR; // E_FSCIP_RC_UNKNOWN_ERROR
      }

      // Any other HRESULT is judged by its sign alone: a negative one, with the failure bit set,
      // becomes FSCIP_RC_UNKNOWN_ERROR, for example 0x80004005 or an unmapped 0x80F00025, while
      // zero or positive values such as 1 become FSCIP_RC_OK, so a success code that carries extra
      // meaning is treated as plain success.
      return errorCode < 0 ? FScipError.FSCIP_RC_UNKNOWN_ERROR : FScipError.FSCIP_RC_OK;
    }
  }
}
