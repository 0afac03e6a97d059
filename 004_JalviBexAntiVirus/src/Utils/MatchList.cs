using System;
using System.Collections.Generic;
using System.Text;

namespace JalviBex.AntiVirus.Utils
{
	/// <summary>
	/// Named list of keywords or of wildcard file/address patterns as the settings hold them
	/// </summary>
	public class MatchList
	{
		public enum ListType
		{
			lt_keywords = 0,
			lt_files = 1,
			Type_80_Include = lt_keywords,
			Type_83_Exclude = lt_files
		}

		public enum T_TYPE
		{
			mtKeywords,
			mtPatterns
		}

		private string m_name;
		private List<string> m_filter;
		private ListType m_type;

		public MatchList()
		{
			m_name = "";
			m_filter = new List<string>();
			m_type = ListType.lt_files;
		}

		public MatchList(string name, string filter, char separator, ListType type)
			: this()
		{
			m_name = (name != null) ? name : "";
			m_type = type;
			if (!String.IsNullOrEmpty(filter))
			{
				foreach (string item in filter.Split(separator))
				{
					string s = item.Trim();
					if (s.Length > 0 && !m_filter.Contains(s))
						m_filter.Add(s);
				}
			}
		}

		public string Name
		{
			get { return m_name; }
		}

		public List<string> Filter
		{
			get { return m_filter; }
		}

		public int Count
		{
			get { return m_filter.Count; }
		}

		public T_TYPE Type
		{
			get { return (m_type == ListType.lt_keywords) ? T_TYPE.mtKeywords : T_TYPE.mtPatterns; }
		}

		/// <summary>
		/// Keywords match when the text contains one of them, patterns match the whole text
		/// </summary>
		public bool Match(string str, bool bCaseSensitive)
		{
			if (String.IsNullOrEmpty(str))
				return false;

			WildcardMatcher wmatch = new WildcardMatcher(str, !bCaseSensitive);
			foreach (string item in m_filter)
			{
				if (wmatch.Match((m_type == ListType.lt_keywords) ? ("*" + item + "*") : item))
				{
					FSTrace.Trace(FSTrace.SEVR_INFO, "'{0}' matches '{1}' of '{2}' list", str, item, m_name);
					return true;
				}
			}
			return false;
		}

		public string ToString(char separator)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string item in m_filter)
			{
				if (sb.Length > 0)
					sb.Append(separator);
				sb.Append(item);
			}
			return sb.ToString();
		}

		public static bool doesListMatch(MatchList list, string str)
		{
			return (list != null) && list.Match(str, false);
		}

		/// <summary>
		/// An attachment is processed when it is not excluded and it is included by its name or,
		/// when ftrExtension is given, by its name with the recognised real type's extension(s)
		/// </summary>
		public static bool attachmentShouldBeProcessed(string name, MatchList exclude, MatchList include, string ftrExtension)
		{
			if (String.IsNullOrEmpty(name) || include == null || include.Count == 0)
				return false;

			if (doesListMatch(exclude, name))
				return false;

			if (include.Match(name, false))
				return true;

			if (ftrExtension == null)
				return false;

			string baseName = name;
			int dot = name.LastIndexOf('.');
			if (dot > 0)
				baseName = name.Remove(dot);

			foreach (string ext in ftrExtension.Split(new char[] { ' ', ',', ';', '/', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string realName = baseName + "." + ext.TrimStart('.');
				if (!doesListMatch(exclude, realName) && include.Match(realName, false))
					return true;
			}
			return false;
		}
	}
}
