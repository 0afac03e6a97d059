/*
 * Kinds of scan finding, numbered from one, so the default value zero names no member.
 */
namespace JalviBex.AntiVirus.Exchange.Transport
{
	internal enum FScanResultType: int
	{
		Infection = 1,
		Grayware = 2,
		Other = 3
	};
}
