/*
 * Builds the agent's setting identifiers as compile-time constants by appending suffixes to the
 * service's agent OID.
 */
namespace selsavio.ews
{
    internal static class Oids4Agent
    {
        private const string AgentOidBase = SelsavioService.gAgentOid + ".";

        // on-demand scanning start/stop signals and their acknowledgements
        public const string OID_msexagnt_operationsOdsStartSignal = AgentOidBase + "4.10.10";
        /// <summary>
        /// Each acknowledgement is its signal's last number plus one: .10 is answered by .11, and
        /// .20 by .21.
        /// </summary>
        public const string OID_msexagnt_operationsOdsStartAck = AgentOidBase + "4.10.11";
        public const string OID_msexagnt_operationsOdsStopSignal = AgentOidBase + "4.10.20";
        public const string OID_msexagnt_operationsOdsStopAck = AgentOidBase + "4.10.21";

        /// <summary>
        /// The same signal and acknowledgement scheme, under branch 4.20 instead of 4.10.
        /// </summary>
        public const string OID_msexagnt_operationsOdsExStartSignal = AgentOidBase + "4.20.10";
        public const string OID_msexagnt_operationsOdsExStartAck = AgentOidBase + "4.20.11";
        public const string OID_msexagnt_operationsOdsExStopSignal = AgentOidBase + "4.20.20";
        public const string OID_msexagnt_operationsOdsExStopAck = AgentOidBase + "4.20.21";

        // policies whose changes the agent reports to the scanner
        public static readonly string[] OIDS4VCH = new string[]
        {
            OID_msexagnt_operationsOdsStopSignal,
            OID_msexagnt_operationsOdsExStopSignal
        };
    }
}
