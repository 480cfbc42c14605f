using System;

namespace utilities
{
    /// <summary>
    /// 
    /// </summary>
    public class FailedToUmountException : Exception
    {
        /// <summary>
        /// 
        /// </summary>
        public FailedToUmountException() { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        public FailedToUmountException(string message) : base(message) { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public FailedToUmountException(string message, Exception inner) : base(message, inner) { }
    }
}
