using System.Windows.Forms;

namespace LogCollectionTool
{
    /// <summary>
    /// The progress bar of the log window. The window sets only what ProgressBar has (colour,
    /// marquee style, layout direction, visibility).
    /// </summary>
    public class NewProgressBar : ProgressBar
    {
    }
}
