using System.Globalization;
using System.Windows.Forms;

namespace utilities
{
    /// <summary>
    /// Layout helpers for the tools' windows.
    /// </summary>
    public static class UIHelper
    {
        /// <summary>Lays the form out right to left when the current UI culture is written so, else left to right.</summary>
        public static void setupFormDirectionBasedOnCurrentCultureInfomation(Form form)
        {
            bool rightToLeft = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;
            form.RightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
            form.RightToLeftLayout = rightToLeft;
        }
    }
}
