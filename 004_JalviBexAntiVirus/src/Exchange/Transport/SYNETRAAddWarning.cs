namespace JalviBex.AntiVirus.Exchange.Transport
{
	/// <summary>
	/// Values of the 'AddMessageWarning' mail item property
	/// </summary>
	internal enum SYNETRAAddWarning : int
	{
		WARN_QSENDER = 2
	};
}
