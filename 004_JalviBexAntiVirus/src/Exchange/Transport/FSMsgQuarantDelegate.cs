/*
 * Callback signature for quarantining a message, given a reason, details and a flag.
 */
namespace JalviBex.AntiVirus.Exchange.Transport
{
	internal delegate void FSMsgQuarantDelegate( QTYPE reason, string reason_details, bool quarantine_flag );
}
