using System;
using System.Collections.Generic;
using static xmlhelper.Common;

namespace xmlhelper
{
    /// <summary>
    /// This class qualifies the DUP files based on language codes specified in the manifest file.
    /// </summary>
    public class SupportedLangFilter
    {
        protected string _lang = string.Empty;

        public SupportedLangFilter(string lang)
        {
            _lang = lang;
        }

        public SupportedLangFilter()
        {
            _lang = null;
        }

        /// <summary>
        /// It says if the language is allowed on the PC or not.
        /// </summary>
        public virtual bool Qualify(string lang)
        {
            // An empty filter language or an empty input is rejected rather than matching
            // everything.
            if (string.IsNullOrEmpty(_lang) || 
                string.IsNullOrEmpty(lang))
            {
                //NO allowance
                return false; 
            }

            //Match case. AA covers AAA.
            return lang.StartsWith(_lang, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// OR filter for composed filters.
    /// </summary>
    internal class LangFilters : SupportedLangFilter
    {
        /// <summary>
        /// The filters for compose.
        /// </summary>
        protected List<SupportedLangFilter> _filters;

        public void Add(SupportedLangFilter filter)
        {
            if (_filters == null)
            {
                //Lazy initialized
                _filters = new List<SupportedLangFilter>();
            }

            _filters.Add(filter);
        }

        /// <summary>
        /// OR the filters. When any filter allow the lang, it will return true.
        /// </summary>
        /// <param name="lang"></param>
        /// <returns></returns>
        public override bool Qualify(string lang)
        {
            // With no filters added, every language is rejected.
            if (_filters == null)
            {
                //No filters has been added.
                return false; //NO language is allowed
            }

            foreach (SupportedLangFilter filter in _filters)
            {
                if (filter.Qualify(lang))
                {
                    return true; //It's at least allowed by one filter
                }
            }

            return false; //Not allowed by all filters.
        }

    }
}
