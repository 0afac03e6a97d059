/*
 * Lets enum members carry a readable text, which Helpers looks up by reflection for a given enum
 * value.
 */
using System;

namespace JalviBex.FileTypeRecognition
{
    internal class DescAttribute : System.Attribute
    {
        public readonly string Value;

        public DescAttribute(string val)
        {
            Value = val;
        }


    }

    internal static class Helpers
    {
        public static DescAttribute GetEnumValueDesrc(object code)
        {
            Type type = code.GetType();
            string name = System.Enum.GetName(type, code);
            // Null when the value names no member, such as (ErrorCode)99.
            if (name == null)
            {
                return new DescAttribute("unknown enum");
            }
            System.Reflection.FieldInfo fi = type.GetField(name);
            DescAttribute descAttr = System.Attribute.GetCustomAttribute(fi, typeof(DescAttribute)) as DescAttribute;
            // A named member without the attribute also falls back, so this method never returns
            // null.
            if (descAttr == null)
            {
                descAttr = new DescAttribute("unknown enum");
            }
            return descAttr;
        }

    }

}
