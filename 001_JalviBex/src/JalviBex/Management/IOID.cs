/*
 * Contract for an object identifier wrapped around a native policy handle. It is a sequence of
 * uint components indexed by position, with a depth, append, truncate and prefix tests. ToPackage
 * turns it into a byte array, and a factory overload accepts a byte array.
 */
namespace JalviBex.Management {
	using System;
	using System.Runtime.InteropServices;

	public interface IOID: IDisposable, ICloneable, IComparable, IComparable<IOID>, IEquatable<IOID>, IEquatable<Object> {
		public interface IFactory {
			IOID Create(PolicySafeHandle h);
			IOID Create(IOID oid);
			IOID Create(byte[] package);
			IOID Create(string oid);
			IOID Create(string oid, [MarshalAs(UnmanagedType.U1)] bool userSessionOID);
			IOID Create();
		}

		PolicySafeHandle Handle { get; }
		void Set(string str);
		uint this[int idx] { get; set; }

		int Depth { get; }
		void Append(IOID oid);
		void Append(string str);
		void Truncate(int depth);
		void Complete(IOID source);
		[return: MarshalAs(UnmanagedType.U1)]
		bool HasPrefix(string prefix);
		[return: MarshalAs(UnmanagedType.U1)]
		bool HasPrefix(IOID prefix);

		byte[] ToPackage();
	}

} /* end of namespace JalviBex.Management*/
