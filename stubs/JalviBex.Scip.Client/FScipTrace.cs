// Stand-in for the vendor's scanning-engine client library (JalviBex.Scip.Client): the severity levels of its own
// trace (fscipSetTrace takes a mask of them; 003's BraveLixCommon names the type).
namespace JalviBex.Management.Ftrlibm
{
    public static class FScipTrace
    {
        public enum SeverityLevel : int
        {
            Error = 1,
            Warning = 2,
            Info = 4,
            Debug = 8,
        }
    }
}
