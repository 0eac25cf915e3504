using System;

namespace CordelDBLink
{
    /// <summary>
    /// Thrown when a save cannot reach or write the Cordel database; nothing of it is stored.
    /// </summary>
    public class CordelDbLinkSaveException : Exception
    {
        public CordelDbLinkSaveException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
