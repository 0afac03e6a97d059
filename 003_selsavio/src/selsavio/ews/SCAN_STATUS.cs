namespace selsavio.ews
{
    // ssODS*: manual on-demand scan, ssSODS*: scheduled on-demand scan
    internal enum SCAN_STATUS
    {
        ssODSSuccessful,
        ssODSAborted,
        ssODSFailed,
        ssODSSuccessfulWithErrors = ssODSFailed,

        ssSODSSuccessful,
        ssSODSAborted,
        ssSODSFailed,
        ssSODSSuccessfulWithErrors = ssSODSFailed
    }
}
