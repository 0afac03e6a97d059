/*
 * Dual COM interface through which managed code pings its host and reads settings text for a
 * numeric type. It also registers a listener for settings changes, raises alerts with an array of
 * string arguments, and passes three statistics blocks by reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace JalviBex.AntiVirus.Exchange.Transport {

	[ComVisible(false), 
  InterfaceType(ComInterfaceType.InterfaceIsDual), 
  Guid("504563AC-A43C-434c-AFEF-21B540245D64"), 
  SuppressUnmanagedCodeSecurity()]
	public interface IFManagedCodeSupport
	{
		void ping();

		[return: MarshalAs(UnmanagedType.BStr)]
		string getSettings( uint type );

		void setSettingsListener( uint type, IFSettingsChangeListener callback );

		void sendAlert( uint severity,uint id,
						[ MarshalAs(UnmanagedType.SafeArray,SafeArraySubType=VarEnum.VT_BSTR) ]
						string[] args );

		void updateTransportStatistics( ref TransportStatistics inbStat,
						ref TransportStatistics outbStat,
						ref TransportStatistics intlStat );
	}
}
