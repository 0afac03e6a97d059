/*
 * Dual COM callback interface, visible to COM, which receives a change mask with XML settings
 * text, or a request to reset statistics.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace JalviBex.AntiVirus.Exchange.Transport
{

	[Guid("504563AC-A43C-434c-AFEF-21B540245D90"),
  InterfaceType(ComInterfaceType.InterfaceIsDual),
  ComVisible(true), 
  SuppressUnmanagedCodeSecurity()]
	public interface IFSettingsChangeListener
	{
		void settingsChanged( uint mask,[MarshalAs(UnmanagedType.BStr)] string xmlSet );
		void resetStatistics( uint type,uint mask );
	}
}
