/*
 * Holds an object identifier as a list of uint ids and converts it to and from a dotted string and
 * a length-prefixed byte package. Ordering and equality compare the ids numerically, one at a
 * time, so 1.9 sorts before 1.10 and a prefix sorts before its extensions. The constructors that
 * take an IOID copy its ids.
 */
namespace JalviBex.Management {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// Object identifier: a dotted list of numbers such as 1.3.6.1.4.1.2213.20
	/// </summary>
	public class OID : IOID {

		public class Factory : IOID.IFactory {
			public static readonly Factory Instance = new Factory();

			/// <summary>
			/// Returns a copy of the handle's target rather than the target itself.
			/// </summary>
			public IOID Create(PolicySafeHandle h) { return new OID((IOID)h.Target); }
			public IOID Create(IOID oid) { return new OID(oid); }
			public IOID Create(byte[] package) { return new OID(package); }
			public IOID Create(string oid) { return new OID(oid); }
			public IOID Create(string oid, bool userSessionOID) {
				OID o = new OID(oid);
				// Appends the Windows session ID of the current process as the last id.
				if (userSessionOID)
					o.mIds.Add((uint)Process.GetCurrentProcess().SessionId);
				return o;
			}
			public IOID Create() { return new OID(); }
		}

		private List<uint> mIds = new List<uint>();
		private PolicySafeHandle mHandle;

		public OID() {
		}

		public OID(string oid) {
			Set(oid);
		}

		public OID(IOID oid) {
			for (int i = 0; i < oid.Depth; i++)
				mIds.Add(oid[i]);
		}

		// package: the number of ids, then the ids, each as 4 bytes little-endian
		public OID(byte[] package) {
			// The byte length must match the count exactly: a count of 2 needs 12 bytes, and a
			// negative or wrong count is rejected.
			if (package == null || package.Length < 4 || package.Length != 4 + 4 * BitConverter.ToInt32(package, 0))
				FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
			for (int i = 4; i < package.Length; i += 4)
				mIds.Add(BitConverter.ToUInt32(package, i));
		}

		public PolicySafeHandle Handle {
			get {
				if (mHandle == null)
					mHandle = new PolicySafeHandle(this);
				return mHandle;
			}
		}

		public void Set(string str) {
			List<uint> ids = new List<uint>();
			// Surrounding whitespace and leading dots are dropped, so " .1.3.6 " gives 1.3.6; null
			// or empty gives an OID of depth 0.
			string s = (str == null) ? "" : str.Trim().TrimStart('.');
			if (s.Length > 0) {
				foreach (string part in s.Split('.')) {
					uint id;
					// NumberStyles.None rejects signs, spaces and empty parts, so "1..3" and
					// "1.-3" are both rejected.
					if (!UInt32.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out id))
						FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
					ids.Add(id);
				}
			}
			// The ids are replaced only after every part has parsed.
			mIds = ids;
		}

		public uint this[int idx] {
			get { return mIds[idx]; }
			set { mIds[idx] = value; }
		}

		public int Depth {
			get { return mIds.Count; }
		}

		public void Append(IOID oid) {
			for (int i = 0; i < oid.Depth; i++)
				mIds.Add(oid[i]);
		}

		public void Append(string str) {
			Append(new OID(str));
		}

		public void Truncate(int depth) {
			// A depth at or past the current depth leaves the OID unchanged.
			if (depth < mIds.Count)
				mIds.RemoveRange(depth, mIds.Count - depth);
		}

		// takes the ids this oid lacks from the source
		public void Complete(IOID source) {
			for (int i = mIds.Count; i < source.Depth; i++)
				mIds.Add(source[i]);
		}

		public bool HasPrefix(string prefix) {
			return HasPrefix(new OID(prefix));
		}

		public bool HasPrefix(IOID prefix) {
			// A prefix of depth 0 matches every OID.
			if (prefix.Depth > mIds.Count)
				return false;
			for (int i = 0; i < prefix.Depth; i++) {
				if (mIds[i] != prefix[i])
					return false;
			}
			return true;
		}

		public byte[] ToPackage() {
			byte[] package = new byte[4 + 4 * mIds.Count];
			BitConverter.GetBytes(mIds.Count).CopyTo(package, 0);
			for (int i = 0; i < mIds.Count; i++)
				BitConverter.GetBytes(mIds[i]).CopyTo(package, 4 + 4 * i);
			return package;
		}

		public int CompareTo(IOID other) {
			if (other == null)
				return 1;
			for (int i = 0; i < mIds.Count && i < other.Depth; i++) {
				if (mIds[i] != other[i])
					return mIds[i].CompareTo(other[i]);
			}
			// When one OID is a prefix of the other, the shorter one sorts first: 1.3 comes before
			// 1.3.6.
			return mIds.Count.CompareTo(other.Depth);
		}

		public int CompareTo(object obj) {
			return CompareTo(obj as IOID);
		}

		public bool Equals(IOID other) {
			return other != null && CompareTo(other) == 0;
		}

		public override bool Equals(object obj) {
			return Equals(obj as IOID);
		}

		public override int GetHashCode() {
			// Equal OIDs have the same ids and so the same hash, which keeps this consistent with
			// Equals.
			int hash = 17;
			foreach (uint id in mIds)
				hash = hash * 31 + (int)id;
			return hash;
		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			foreach (uint id in mIds)
				sb.Append(sb.Length > 0 ? "." : "").Append(id.ToString(CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		public object Clone() {
			return new OID(this);
		}

		public void Dispose() {
			if (mHandle != null)
				mHandle.Dispose();
			mHandle = null;
		}
	}

} /* end of namespace JalviBex.Management*/
