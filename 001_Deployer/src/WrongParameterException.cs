using System;

namespace Deployer
{
    /// <summary>
    /// Thrown by Deploy when the command line is not "root path [-s | -m]"; MainWindow reports it.
    /// </summary>
    class WrongParameterException : Exception
    {
        public WrongParameterException(string message) : base(message)
        {
        }
    }
}
