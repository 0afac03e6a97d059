/*
 * Translates in both directions between FScipError codes and negative 32-bit integers used as
 * HRESULT-style values. MAKE_FSCIP_HERR holds the forward table, and HRESULT_FROM_FSCIPRC is a
 * thin entry point over it. FSCIPRC_FROM_HRESULT holds the reverse table. The two tables must stay
 * in step: each integer in the forward switch has a matching case in the reverse switch, so every
 * listed error survives a round trip unchanged. The class keeps no state.
 */
using tr = JalviBex.Management.Ftrlibm.FScipTrace.SeverityLevel;

using JalviBex.Scip.Client;

namespace JalviBex.AntiVirus.Utils {
  internal class BraveLixCommon {
    /// <summary>
    /// Maps each listed error to its integer by a fixed switch. The values run one apart, from
    /// -2131755007 for OPERATION_NOT_PERMITTED up to -2131754972 for TOO_MANY_SYMBOLIC_LINK_LEVELS.
    /// Adding a case means picking an unused value and adding the same pair to
    /// FSCIPRC_FROM_HRESULT.
    /// </summary>
    public static int MAKE_FSCIP_HERR(FScipError rc) {
      switch (rc) {
        case FScipError.FSCIP_ERROR_SUCCESS:
          return (int)0;
        case FScipError.FSCIP_ERROR_OPERATION_NOT_PERMITTED:
          return (int)-2131755007;
        case FScipError.FSCIP_ERROR_NO_SUCH_PROCESS:
          return (int)-2131755006;
        case FScipError.FSCIP_ERROR_INTERRUPTED_SYSTEM_CALL:
          return (int)-2131755005;
        case FScipError.FSCIP_ERROR_IO_ERROR:
          return (int)-2131755004;
        case FScipError.FSCIP_ERROR_NO_SUCH_DEVICE_OR_ADDRESS:
          return (int)-2131755003;
        case FScipError.FSCIP_ERROR_ARG_LIST_TOO_LONG:
          return (int)-2131755002;
        case FScipError.FSCIP_ERROR_EXEC_FORMAT_ERROR:
          return (int)-2131755001;
        case FScipError.FSCIP_ERROR_BAD_FILE_NUMBER:
          return (int)-2131755000;
        case FScipError.FSCIP_ERROR_NO_CHILD_PROCESSES:
          return (int)-2131754999;
        case FScipError.FSCIP_ERROR_OUT_OF_MEMORY:
          return (int)-2131754998;
        case FScipError.FSCIP_ERROR_ACCESS_DENIED:
          return (int)-2131754997;
        case FScipError.FSCIP_ERROR_BAD_ADDRESS:
          return (int)-2131754996;
        case FScipError.FSCIP_ERROR_BLOCK_DEVICE_REQUIRED:
          return (int)-2131754995;
        case FScipError.FSCIP_ERROR_MOUNT_DEVICE_BUSY:
          return (int)-2131754994;
        case FScipError.FSCIP_ERROR_FILE_EXISTS:
          return (int)-2131754993;
        case FScipError.FSCIP_ERROR_CROSS_DEVICE_LINK:
          return (int)-2131754992;
        case FScipError.FSCIP_ERROR_NO_SUCH_DEVICE:
          return (int)-2131754991;
        case FScipError.FSCIP_ERROR_NOT_A_DIRECTORY:
          return (int)-2131754990;
        case FScipError.FSCIP_ERROR_IS_A_DIRECTORY:
          return (int)-2131754989;
        case FScipError.FSCIP_ERROR_INVALID_ARGUMENT:
          return (int)-2131754988;
        case FScipError.FSCIP_ERROR_TOO_MANY_OPEN_FILES_IN_SYSTEM:
          return (int)-2131754987;
        case FScipError.FSCIP_ERROR_TOO_MANY_OPEN_FILES:
          return (int)-2131754986;
        case FScipError.FSCIP_ERROR_NOT_A_TERMINAL_DEVICE:
          return (int)-2131754985;
        case FScipError.FSCIP_ERROR_TEXT_FILE_BUSY:
          return (int)-2131754984;
        case FScipError.FSCIP_ERROR_INVALID_FILE_SEEK:
          return (int)-2131754983;
        case FScipError.FSCIP_ERROR_READ_ONLY_FILE_SYSTEM:
          return (int)-2131754982;
        case FScipError.FSCIP_ERROR_TOO_MANY_LINKS:
          return (int)-2131754981;
        case FScipError.FSCIP_ERROR_BROKEN_PIPE:
          return (int)-2131754980;
        case FScipError.FSCIP_ERROR_MATH_ARGUMENT_OUT_OF_DOMAIN:
          return (int)-2131754979;
        case FScipError.FSCIP_ERROR_MATH_RESULT_NOT_REPRESENTABLE:
          return (int)-2131754978;
        case FScipError.FSCIP_ERROR_RESOURCE_DEADLOCK_WOULD_OCCUR:
          return (int)-2131754977;
        case FScipError.FSCIP_ERROR_FILE_NAME_TOO_LONG:
          return (int)-2131754976;
        case FScipError.FSCIP_ERROR_NO_MORE_RECORDS_AVAILABLE:
          return (int)-2131754975;
        case FScipError.FSCIP_ERROR_FUNCTION_NOT_IMPLEMENTED:
          return (int)-2131754974;
        case FScipError.FSCIP_ERROR_DIRECTORY_NOT_EMPTY:
          return (int)-2131754973;
        case FScipError.FSCIP_ERROR_TOO_MANY_SYMBOLIC_LINK_LEVELS:
          return (int)-2131754972;
        // This entry sits outside the consecutive run. Its value is 41 above the last value in the
        // run, so counting along the sequence will not reach it.
        case FScipError.FSCIP_ERROR_WARNING_CANNOT_DELETE_ON_REBOOT:
          return (int)-2131754931;
        // Any enum value without a case returns 0, the same integer as success. That includes
        // eUnknown, which has no case here, so it reads back as FSCIP_ERROR_SUCCESS.
        default:
          return (int)0;
      }
    }

    /// <summary>
    /// Returns 0 for success without entering the switch and delegates otherwise, so its result
    /// equals MAKE_FSCIP_HERR(rc) for every input.
    /// </summary>
    public static int HRESULT_FROM_FSCIPRC(FScipError rc) {
      if (rc == FScipError.FSCIP_ERROR_SUCCESS)
        return (int)0;
      return MAKE_FSCIP_HERR(rc);
    }

    /// <summary>
    /// Inverse of MAKE_FSCIP_HERR. For example, -2131755004 matches the IO_ERROR case and returns
    /// FSCIP_ERROR_IO_ERROR, which MAKE_FSCIP_HERR turns back into -2131755004.
    /// </summary>
    public static FScipError FSCIPRC_FROM_HRESULT(int errorCode) {
      switch (errorCode) {
        case -2131755007:
          return FScipError.FSCIP_ERROR_OPERATION_NOT_PERMITTED;
        case -2131755006:
          return FScipError.FSCIP_ERROR_NO_SUCH_PROCESS;
        case -2131755005:
          return FScipError.FSCIP_ERROR_INTERRUPTED_SYSTEM_CALL;
        case -2131755004:
          return FScipError.FSCIP_ERROR_IO_ERROR;
        case -2131755003:
          return FScipError.FSCIP_ERROR_NO_SUCH_DEVICE_OR_ADDRESS;
        case -2131755002:
          return FScipError.FSCIP_ERROR_ARG_LIST_TOO_LONG;
        case -2131755001:
          return FScipError.FSCIP_ERROR_EXEC_FORMAT_ERROR;
        case -2131755000:
          return FScipError.FSCIP_ERROR_BAD_FILE_NUMBER;
        case -2131754999:
          return FScipError.FSCIP_ERROR_NO_CHILD_PROCESSES;
        case -2131754998:
          return FScipError.FSCIP_ERROR_OUT_OF_MEMORY;
        case -2131754997:
          return FScipError.FSCIP_ERROR_ACCESS_DENIED;
        case -2131754996:
          return FScipError.FSCIP_ERROR_BAD_ADDRESS;
        case -2131754995:
          return FScipError.FSCIP_ERROR_BLOCK_DEVICE_REQUIRED;
        case -2131754994:
          return FScipError.FSCIP_ERROR_MOUNT_DEVICE_BUSY;
        case -2131754993:
          return FScipError.FSCIP_ERROR_FILE_EXISTS;
        case -2131754992:
          return FScipError.FSCIP_ERROR_CROSS_DEVICE_LINK;
        case -2131754991:
          return FScipError.FSCIP_ERROR_NO_SUCH_DEVICE;
        case -2131754990:
          return FScipError.FSCIP_ERROR_NOT_A_DIRECTORY;
        case -2131754989:
          return FScipError.FSCIP_ERROR_IS_A_DIRECTORY;
        case -2131754988:
          return FScipError.FSCIP_ERROR_INVALID_ARGUMENT;
        case -2131754987:
          return FScipError.FSCIP_ERROR_TOO_MANY_OPEN_FILES_IN_SYSTEM;
        case -2131754986:
          return FScipError.FSCIP_ERROR_TOO_MANY_OPEN_FILES;
        case -2131754985:
          return FScipError.FSCIP_ERROR_NOT_A_TERMINAL_DEVICE;
        case -2131754984:
          return FScipError.FSCIP_ERROR_TEXT_FILE_BUSY;
        case -2131754983:
          return FScipError.FSCIP_ERROR_INVALID_FILE_SEEK;
        case -2131754982:
          return FScipError.FSCIP_ERROR_READ_ONLY_FILE_SYSTEM;
        case -2131754981:
          return FScipError.FSCIP_ERROR_TOO_MANY_LINKS;
        case -2131754980:
          return FScipError.FSCIP_ERROR_BROKEN_PIPE;
        case -2131754979:
          return FScipError.FSCIP_ERROR_MATH_ARGUMENT_OUT_OF_DOMAIN;
        case -2131754978:
          return FScipError.FSCIP_ERROR_MATH_RESULT_NOT_REPRESENTABLE;
        case -2131754977:
          return FScipError.FSCIP_ERROR_RESOURCE_DEADLOCK_WOULD_OCCUR;
        case -2131754976:
          return FScipError.FSCIP_ERROR_FILE_NAME_TOO_LONG;
        case -2131754975:
          return FScipError.FSCIP_ERROR_NO_MORE_RECORDS_AVAILABLE;
        case -2131754974:
          return FScipError.FSCIP_ERROR_FUNCTION_NOT_IMPLEMENTED;
        case -2131754973:
          return FScipError.FSCIP_ERROR_DIRECTORY_NOT_EMPTY;
        case -2131754972:
          return FScipError.FSCIP_ERROR_TOO_MANY_SYMBOLIC_LINK_LEVELS;
        case -2131754931:
          return FScipError.FSCIP_ERROR_WARNING_CANNOT_DELETE_ON_REBOOT;
        // Zero is listed last, but case order in a switch does not affect which case matches.
        case 0:
          return FScipError.FSCIP_ERROR_SUCCESS;
        // Any integer outside the table, positive or negative, becomes eUnknown rather than
        // throwing.
        default:
          return FScipError.eUnknown;
      }
    }

  }
}
