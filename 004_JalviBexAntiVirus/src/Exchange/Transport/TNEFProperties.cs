/*
 * Defines the kinds of attachment rendering and a byte-packed record of rendering type, position,
 * size and flags.
 */
using System;

using System.Resources;


using Microsoft.Exchange.Data.Transport.Email;

namespace JalviBex.AntiVirus.Exchange.Transport
{
/*
	Enum for tnefAttachType
*/
	enum tnefAttachType
	{
		aTypeNull    = 0x00, 
		atypeFile    = 0x01, 
		atypeOle     = 0x02,
		typePicture	 = 0x03, 
		atypeMax     = 0x04
	}

/*
	AttachRendData structure.
*/
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
	struct tnefRendData
	{
		/// <summary>
		/// Pack = 1 removes padding, so the record is 2 + 4 + 2 + 2 + 4 = 14 bytes, in declaration
		/// order.
		/// </summary>
		public ushort	attType;
		public uint		attPosition;
		public ushort	attWidth;
		public ushort	attHeight;
		public uint		attFlags;
	}

}
