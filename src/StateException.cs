using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Thrown when an operation is refused because of the state of the entities it touches.
    /// </summary>
    public class StateException : InvalidOperationException
    {
        public StateException(string message) : base(message) { }
    }
}
