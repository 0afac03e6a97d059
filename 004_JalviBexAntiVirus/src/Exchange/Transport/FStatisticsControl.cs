using System.Xml.XPath;

using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport
{
}
