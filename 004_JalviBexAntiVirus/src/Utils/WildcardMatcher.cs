/*
 * Matches one text against '*' and '?' patterns in a single pass, going back only to the last '*'
 * seen on a mismatch; a null text counts as empty and case is ignored unless asked otherwise.
 */
using System;

namespace JalviBex.AntiVirus.Utils
{
	/// <summary>
	/// Matches a text against wildcard patterns ('*' - any sequence, '?' - any character)
	/// </summary>
	public class WildcardMatcher
	{
		private string m_text;
		private bool m_ignoreCase;

		public WildcardMatcher(string text) : this(text, true)
		{
		}

		public WildcardMatcher(string text, bool ignoreCase)
		{
			m_text = (text != null) ? text : "";
			m_ignoreCase = ignoreCase;
		}

		public bool Match(string pattern)
		{
			if (pattern == null)
				return false;

			int t = 0, p = 0, starP = -1, starT = 0;
			while (t < m_text.Length)
			{
				if (p < pattern.Length && pattern[p] == '*')
				{
					starP = p++;
					starT = t;
				}
				else if (p < pattern.Length && (pattern[p] == '?' || same(pattern[p], m_text[t])))
				{
					p++;
					t++;
				}
				else if (starP >= 0)
				{
					// On a mismatch after a '*', that star takes one more text character and the
					// rest of the pattern is tried again: for 'abcbd' and 'a*d' the star grows
					// until 'd' meets 'd'.
					p = starP + 1;
					t = ++starT;
				}
				else
				{
					return false;
				}
			}
			// Trailing stars match nothing, so 'abc' matches 'abc**'.
			while (p < pattern.Length && pattern[p] == '*')
				p++;
			return p == pattern.Length;
		}

		private bool same(char a, char b)
		{
			return m_ignoreCase ? (Char.ToUpperInvariant(a) == Char.ToUpperInvariant(b)) : (a == b);
		}
	}
}
