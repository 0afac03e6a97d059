/*
 * Spam handling actions and a spam verdict status, each defaulting to zero.
 */
namespace JalviBex.AntiVirus.Exchange.Transport {
	internal enum SPAM_ACTION
	{
		PASS_THROUGH = 0,
		QUARANTINE = 1,
		FORWARD = 2,
		STOP = 3
	};
	
	internal enum SPAM_STATUS
	{
		UNSET = 0,
		BLOCKED = 1,
		SAFE = 2
	};	
}
