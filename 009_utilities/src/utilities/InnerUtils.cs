/*
 * Compares two strings ignoring case, with two nulls counting as equal, and formats a list as its
 * items in braces.
 */
using System;
using System.Collections.Generic;

namespace utilities {
	public class InnerUtils {
		public static bool isStringEqualIgoreCase(string str1, string str2) {
			return (str1 == null) ? (str2 == null) : str1.Equals(str2, StringComparison.OrdinalIgnoreCase);
		}

		public static string List2Str<T>(List<T> list) {
			string res;
			if (list == null)
				res = null;
			else {
				res = "{";

				// Example: [1, 2] gives "{1, 2, }", an empty list gives "{}", and a null item adds
				// only ", ".
				if (0 < list.Count)
					list.ForEach(l => { res += l?.ToString() + ", "; });

				res += "}";
			}
			return res;
		}
	}
}
