/*
 * Describes one installer to run: the file data inherited from FullFileInfo plus its program,
 * arguments, a sort priority, an estimated run time in seconds and the IsWinInstaller flag. All
 * values are fixed when constructed.
 */
using System.Text;
using utilities;

namespace xmlhelper.Win
{
    public class InstallerInfo : FullFileInfo // reuse FullFileInfo
    {
        public const int DEFAULT_Priority = -1;
        public const int DEFAULT_EstimatedSeconds = 60;

        public ProgramInfo Program { get; private set; }
        public string Arguments { get; private set; }

        public int Priority { get; private set; }
        public int EstimatedSeconds { get; private set; }

        public bool IsWinInstaller { get; private set; }

        /// <summary>
        /// Copies every property of src, along with what the FullFileInfo copy constructor takes
        /// from it.
        /// </summary>
        public InstallerInfo(InstallerInfo src) 
            : base(src)
        {
            Program = src.Program;
            Arguments = src.Arguments;
            Priority = src.Priority;
            EstimatedSeconds = src.EstimatedSeconds;

            IsWinInstaller = src.IsWinInstaller;
        }

        public InstallerInfo(ProgramInfo program, FullFileInfo installerFile, string arguments, int estimatedSeconds = DEFAULT_EstimatedSeconds, int priority=DEFAULT_Priority, bool isInstaller = false) 
            : base(installerFile)
        {
            Program = program;
            Arguments = arguments;
            Priority = priority;
            EstimatedSeconds = estimatedSeconds;

            IsWinInstaller = isInstaller;
        }

        // priority as compare field
        public static int priorityComparison(InstallerInfo x, InstallerInfo y)
        {
            // Gives a negative, zero or positive value for sorting by ascending priority:
            // priorities 1 and -1 give 2, so an installer left at the default -1 sorts before any
            // with priority 0 or more.
            return x.Priority - y.Priority;
        }

        //
        // for debug
        //
        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder();

            strBuilder
                .Append("Program:" ).Append(Program)
                .Append(", Arguments:" ).Append(Arguments)
                .Append(", Priority:").Append(Priority)
                .Append(", EstimatedSeconds:").Append(EstimatedSeconds)
                .Append(", IsWinInstaller:").Append(IsWinInstaller) //for Windows UITask
                .Append(", FileInfo:").Append(base.ToString())
             ;

            return strBuilder.ToString();
        }
    }
}
