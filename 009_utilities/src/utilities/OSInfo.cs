/*
 * Describes OS image entries and picks one for a requested OS, sub-OS and language. Equality on
 * OSInfo uses only Code, SubCode and Index, so list lookups and duplicate checks ignore locales
 * and image lists. FilterOutImage scans a list of such entries and prefers a language match over a
 * fallback entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace utilities
{
    public class OSInfo
    {
        public int Index { get; set; }
        public string Code { get; set; }
        public string SubCode { get; set; }
        public List<string> Locales { get; set; }
        public List<WimInfo> Wim { get; set; }

        /// <summary>
        /// Two entries are equal when Code and SubCode match case-sensitively and Index is the
        /// same; Locales and Wim are never compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var o = obj as OSInfo;
            return (o != null) && string.Equals(this.Code, o.Code) && string.Equals(this.SubCode, o.SubCode) && (this.Index == o.Index);
        }

        /// <summary>
        /// Hashes the same three fields Equals compares, e.g. Code "win", SubCode "10", Index 0
        /// hashes "win:10:0", so equal entries hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Format("{0}:{1}:{2}", Code, SubCode, Index).GetHashCode();
        }
    }

    public class OSInfoOperation
    {
        private const string AnyLanguage = "any";
        /// <summary>
        /// Returns the first entry whose Code and SubCode match os and subos ignoring case and that
        /// has a locale starting with lang, so "en" matches "en-US". Failing that, it returns the
        /// first matching entry listing "any", otherwise null, which is also the result for a null
        /// list. Entries with null or empty Locales are skipped.
        /// </summary>
        public static OSInfo FilterOutImage(List<OSInfo> osList, string lang, string os, string subos)
        {
            OSInfo target = null;
            OSInfo candidate = null;
            if (osList !=null)
            {
                foreach (var info in osList)
                {
                    if ((info.Locales != null) && (info.Locales.Any() == true) && (string.Compare(os, info.Code, true) == 0) && (string.Compare(subos, info.SubCode, true) == 0))
                    { 
                        if (info.Locales.Exists(e => e.StartsWith(lang, StringComparison.OrdinalIgnoreCase)))
                        {
                            target = info;
                            break;
                        }

                        if (candidate == null && info.Locales.Exists(e => e.ToLower() == AnyLanguage))
                        {
                            candidate = info;
                        }
                    }
                }

                if (target == null && candidate != null)
                {
                    target = candidate;
                }
            }
            return target;
        }
    }
}
