using System.Drawing;

namespace LogCollectionTool.Properties
{
    /// <summary>
    /// The window's bitmaps: blank placeholder PNG files embedded as
    /// LogCollectionTool.Properties.&lt;file name&gt;.
    /// </summary>
    internal class Resources
    {
        /// <summary>The logo on the title bar.</summary>
        internal static Bitmap Delllogo
        {
            get { return Load("Logo.png"); }
        }

        /// <summary>The background of the capture button.</summary>
        internal static Bitmap Button
        {
            get { return Load("Button.png"); }
        }

        private static Bitmap Load(string name)
        {
            // The stream stays open: a Bitmap reads from its stream for as long as it lives.
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("LogCollectionTool.Properties." + name));
        }
    }
}
