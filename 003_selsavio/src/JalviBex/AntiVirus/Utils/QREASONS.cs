/*
 * Keeps one shared Hashtable, filled once by the static constructor, that maps each of nine QTYPE
 * quarantine kinds to an integer weight. WeightsTable returns that same instance, so all callers
 * share it.
 */
using System.Collections;
using Microsoft.Win32;
using System.Security;

namespace JalviBex.AntiVirus.Utils {
  internal static class QREASONS {
    private static Hashtable _table = new Hashtable(9);

    static QREASONS() {
      _table.Add(QTYPE.QUARANTINE_UNKNOWN,      0);
      _table.Add(QTYPE.QUARANTINE_SCANFAILURE,  7);
      _table.Add(QTYPE.QUARANTINE_INFECTED,     9);
      _table.Add(QTYPE.QUARANTINE_SUSPICIOUS,   3);
      _table.Add(QTYPE.QUARANTINE_DISALLOWED,   5);
      _table.Add(QTYPE.QUARANTINE_BANNED,       6);
      _table.Add(QTYPE.QUARANTINE_SPAM,         1);
      _table.Add(QTYPE.QUARANTINE_UNSAFE,       6);
      _table.Add(QTYPE.QUARANTINE_GRAYWARE,     8);
    }

    public static Hashtable WeightsTable {
      get { return _table; }
    }
  }
}
