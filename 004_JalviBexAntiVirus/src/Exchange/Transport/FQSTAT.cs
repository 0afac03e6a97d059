namespace JalviBex.AntiVirus.Exchange.Transport
{
	/// <summary>
	/// Quarantine Manager errors (HRESULTs of its COMExceptions)
	/// </summary>
	internal enum FQSTAT : uint
	{
		E_MAPI_UNCONFIGURED = 0x80040301u,
		E_DATABASE_UNAVAILABLE = 0x80040302u,
		E_WRONG_DATABASE_CREDENTIALS = 0x80040303u,
		E_DATABASE_QUARANTINE = 0x80040304u,
		E_PICKUP_QUARANTINE = 0x80040305u
	};
}
