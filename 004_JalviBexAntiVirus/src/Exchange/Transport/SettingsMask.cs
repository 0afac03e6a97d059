/*
 * Bit flags that select which settings groups are meant. All is the union of the four flags: 0x80
 * + 0x40 + 0x10 + 0x08 = 0xD8 in the top byte.
 */
using System.Xml.Serialization;

using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	internal enum SettingsMask: uint
	{
		Global                 = 0x80000000, /*   2147483648 */
		TransporProtection     = 0x40000000, /*   1073741824 */
		FSCIPConnection        = 0x10000000, /*    268435456 */
		QuarantineDir          = 0x08000000, /*    134217728 */
		All                    = 0xD8000000  /*   3623878656 */
	}
}
