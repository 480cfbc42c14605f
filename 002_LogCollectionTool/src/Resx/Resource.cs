using System.Globalization;

namespace LogCollectionTool.Resx
{
    /// <summary>
    /// Strongly-typed side of Resource.resx (embedded as LogCollectionTool.Resx.Resource.resources,
    /// read by LogExportForm.GetApplicationResource): the culture the window shows its strings in.
    /// Program sets it before the window loads.
    /// </summary>
    internal class Resource
    {
        internal static CultureInfo Culture { get; set; }
    }
}
