/*
 * Stores a value together with its type. Set converts the value to the type's storage form first
 * and only then records the type, so a failed conversion leaves both unchanged. The typed setters
 * all go through TypeFor, so once a value has a real type, later values are converted to that
 * type; the getters convert back from whatever is stored. ToText and SetText give the agent's text
 * form, with byte values as hex.
 */
namespace JalviBex.Management {
	using System;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// A typed value: a scalar policy or a cell of a table policy.
	/// Number holds an int; Counter, Gauge and Ticks a uint; DisplayString a string;
	/// OctetString, Address and Opaque a byte[]; Oid an IOID. Dates are seconds since 1970 (UTC).
	/// </summary>
	public class ScalarVariable : IScalarVariable {

		private static readonly DateTime sEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private IScalarVariable.Type mType = IScalarVariable.Type.Undefined;
		private object mValue;

		public IScalarVariable.Access AccessRights {
			// Every value reports full access.
			get { return IScalarVariable.Access.All; }
		}

		public IScalarVariable.Type ValueType {
			get { return mType; }
		}

		public virtual void Set(IScalarVariable.Type t, object value) {
			mValue = Convert(t, value);
			mType = t;
		}

		public object Value {
			get { return mValue; }
			set { Set(TypeFor(value), value); }
		}

		public string AsString {
			get {
				if (mValue is byte[])
					return Encoding.UTF8.GetString((byte[])mValue);
				return (mValue == null) ? null : System.Convert.ToString(mValue, CultureInfo.InvariantCulture);
			}
			set { Set(TypeFor(value), value); }
		}

		public uint? AsUInt32 {
			get {
				// The cast wraps: a stored int of -1 reads as 4294967295.
				if (mValue is int || mValue is uint)
					return unchecked((uint)System.Convert.ToInt64(mValue));
				uint u;
				return (mValue is string && UInt32.TryParse((string)mValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out u)) ? u : (uint?)null;
			}
			set { Set(TypeFor(value), value); }
		}

		public int? AsInt32 {
			get {
				if (mValue is int || mValue is uint)
					return unchecked((int)System.Convert.ToInt64(mValue));
				int i;
				return (mValue is string && Int32.TryParse((string)mValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) ? i : (int?)null;
			}
			set { Set(TypeFor(value), value); }
		}

		public DateTime? AsDateTime {
			get {
				// Stored numbers count seconds since 1970 UTC, so 86400 reads as 1970-01-02 00:00
				// UTC.
				if (mValue is int || mValue is uint)
					return sEpoch.AddSeconds(System.Convert.ToInt64(mValue));
				DateTime d;
				return (mValue is string && DateTime.TryParse((string)mValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out d)) ? d : (DateTime?)null;
			}
			set { Set(TypeFor(value), value); }
		}

		public byte[] AsBinary {
			// Byte values are returned as the stored array itself; strings are encoded as UTF-8.
			get { return (mValue is string) ? Encoding.UTF8.GetBytes((string)mValue) : mValue as byte[]; }
			set { Set(TypeFor(value), value); }
		}

		// a value keeps its type; an untyped one takes the type of what it is given
		private IScalarVariable.Type TypeFor(object value) {
			if (mType != IScalarVariable.Type.Undefined && mType != IScalarVariable.Type.Null)
				return mType;
			if (value == null)
				return IScalarVariable.Type.Null;
			if (value is string)
				return IScalarVariable.Type.DisplayString;
			if (value is byte[])
				return IScalarVariable.Type.OctetString;
			if (value is IOID)
				return IScalarVariable.Type.Oid;
			// DateTime gets an unsigned type because Convert turns it into seconds; other value
			// types fall through to Number.
			if (value is uint || value is DateTime)
				return IScalarVariable.Type.Gauge;
			return IScalarVariable.Type.Number;
		}

		private static object Convert(IScalarVariable.Type t, object value) {
			if (value == null)
				return null;
			// A DateTime becomes whole UTC seconds since 1970, with the fraction dropped, before
			// the type switch.
			if (value is DateTime)
				value = (long)(((DateTime)value).ToUniversalTime() - sEpoch).TotalSeconds;
			try {
				switch (t) {
				case IScalarVariable.Type.Undefined:
				case IScalarVariable.Type.Null:
				case IScalarVariable.Type.Table:
					return null;
				case IScalarVariable.Type.Oid:
					return (value is IOID) ? new OID((IOID)value) : new OID(value.ToString());
				case IScalarVariable.Type.OctetString:
				case IScalarVariable.Type.Address:
				case IScalarVariable.Type.Opaque:
					// Byte arrays are cloned, so later changes to the caller's array do not reach
					// the stored value.
					return (value is string) ? Encoding.UTF8.GetBytes((string)value) : (byte[])((byte[])value).Clone();
				case IScalarVariable.Type.DisplayString:
					return (value is byte[]) ? Encoding.UTF8.GetString((byte[])value) : System.Convert.ToString(value, CultureInfo.InvariantCulture);
				case IScalarVariable.Type.Number:
					return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
				default:
					// Each type not named above, such as Counter, Gauge and Ticks, is stored as a
					// uint, so a negative number fails with OverflowException.
					return System.Convert.ToUInt32(value, CultureInfo.InvariantCulture);
				}
			}
			catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) {
				// Conversion errors become INVALID_PARAMETER; for example, "abc" given to a Number
				// fails in ToInt32 this way.
				throw new FSMAException(FSMAException.Status.INVALID_PARAMETER);
			}
		}

		// the value as the management agent keeps it
		internal string ToText() {
			// Bytes become uppercase hex without separators: { 0x0A, 0xFF } gives "0AFF".
			if (mValue is byte[])
				return BitConverter.ToString((byte[])mValue).Replace("-", "");
			return (mValue == null) ? null : System.Convert.ToString(mValue, CultureInfo.InvariantCulture);
		}

		internal void SetText(IScalarVariable.Type t, string text) {
			if (text != null && (t == IScalarVariable.Type.OctetString || t == IScalarVariable.Type.Address || t == IScalarVariable.Type.Opaque)) {
				// Each byte takes two hex digits, so an odd length is rejected; "0AFF" gives two
				// bytes.
				if (text.Length % 2 != 0)
					FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
				byte[] data = new byte[text.Length / 2];
				for (int i = 0; i < data.Length; i++)
					data[i] = System.Convert.ToByte(text.Substring(2 * i, 2), 16);
				Set(t, data);
			}
			else {
				Set(t, text);
			}
		}
	}

} /* end of namespace JalviBex.Management*/
