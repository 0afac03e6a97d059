/*
 * Declares three callback shapes for handling one scan result. Each adds to the previous one:
 * first an output StringBuilder and a parameter object, then a report template string.
 */
using System.Text;

using System.Resources;

using Microsoft.Exchange.Data.Transport.Email;


namespace JalviBex.AntiVirus.Exchange.Transport
{
	/// <summary>
	/// Delegates definition.
	/// </summary>
	internal delegate void WarnMessageDelegate0(FScanResult item);
	internal delegate void WarnMessageDelegate1(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms);
	internal delegate void WarnMessageDelegate2(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms, string report_template);
}
