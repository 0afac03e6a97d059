using System;
using System.Reflection;

namespace JalviBex.Common {

	/// <summary>
	/// Description of an enum value; a value without one is described by its name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class DescrAttribute : Attribute {

		private string mDescription;

		public DescrAttribute(string description) {
			mDescription = description;
		}

		public string Description {
			get { return mDescription; }
		}

		public static DescrAttribute FindEnumDesrc(Enum value) {
			FieldInfo field = value.GetType().GetField(value.ToString());
			DescrAttribute descr = (field == null) ? null : (DescrAttribute)Attribute.GetCustomAttribute(field, typeof(DescrAttribute));
			return descr ?? new DescrAttribute(value.ToString());
		}
	}

}
