using System;

namespace utilities
{
    /// <summary>
    /// 
    /// </summary>
    public class FailedToMountException : Exception
    {
        /// <summary>
        /// 
        /// </summary>
        public FailedToMountException() { }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        public FailedToMountException(string message) : base(message) { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public FailedToMountException(string message, Exception inner) : base(message, inner) { }


    }
}
