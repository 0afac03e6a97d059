/*
 * Contract for a typed value with access rights. It can be read or set as a plain object or
 * through typed nullable views such as string, integer, date or bytes.
 */
namespace JalviBex.Management {
	using System;

	public interface IScalarVariable {
		#region Types
		/// <summary>
		/// Flags lets rights combine, so All (3) equals Read (1) | Write (2).
		/// </summary>
		[Flags]
		enum Access {
			NoAccess = 0,
			Read = 1,
			Write = 2,
			All = 3
		}
		enum Type {
			Undefined = 0,     // undefined type                            
			Null = 1,           // null object                               
			Oid = 2,
			OctetString = 3,
			DisplayString = 4,
			Address = 5,
			Opaque = 6,
			Number = 7,
			Counter = 8,
			Gauge = 9,
			Ticks = 10,
			Table = 11
		}
		#endregion Types

		Access AccessRights { get; }
		 Type ValueType { get; }
		void Set(Type t, object value);
		Object Value { get; set; }
		string AsString { get; set; }
		uint? AsUInt32 { get; set; }
		int? AsInt32 { get; set; }
		DateTime? AsDateTime { get; set; }
		byte[] AsBinary { get; set; }
	}

} /* end of namespace JalviBex.Management*/
