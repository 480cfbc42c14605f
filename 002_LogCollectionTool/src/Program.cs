using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LogCollectionTool.Resx;

namespace LogCollectionTool
{
    /// <summary>
    /// Start of the log collection tool: sets what the window reads (font, locales, the culture
    /// of its strings) and runs it.
    /// </summary>
    static class Program
    {
        /// <summary>Roboto where it is installed, else the generic sans-serif family.</summary>
        public static readonly FontFamily RobotoFontFamily = GetRobotoFontFamily();

        /// <summary>The supported culture names, in the order of DorviNor.LanguageInfo.</summary>
        public static readonly List<string> LocaleList = typeof(DorviNor.LanguageInfo).GetFields().Select(f => (string)f.GetValue(null)).ToList();

        [STAThread]
        static void Main()
        {
            // The window's Load makes this the UI culture, so it must be set first.
            Resource.Culture = Thread.CurrentThread.CurrentUICulture;
            Application.EnableVisualStyles();
            Application.Run(new LogExportForm());
        }

        private static FontFamily GetRobotoFontFamily()
        {
            try
            {
                return new FontFamily("Roboto");
            }
            catch (ArgumentException)
            {
                return FontFamily.GenericSansSerif;
            }
        }
    }
}
