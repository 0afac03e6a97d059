/*
 * Enumerations for stream direction and for the action taken on a processed message.
 */
namespace JalviBex.AntiVirus.Exchange.Transport
{
	internal enum FSStreamType: int
	{
		Unknown = 0,
		Read  = 1,
		Write = 2
	};


	internal enum RalmeBexAction: int
	{
		None = 0,
		Defer = 1,
		Delete = 2,
		Forward = 3
	};

}
