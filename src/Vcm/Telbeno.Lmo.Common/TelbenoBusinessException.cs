using System;

namespace Telbeno.Lmo.ExceptionHandler
{
    /// <summary>
    /// An error in the add-in's own rules, logged by its caller.
    /// </summary>
    public class TelbenoBusinessException : Exception
    {
        /// <summary>
        /// Carries a message only, with no inner exception.
        /// </summary>
        public TelbenoBusinessException(string message) : base(message)
        {
        }
    }
}
