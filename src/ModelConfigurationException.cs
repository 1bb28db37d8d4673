using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Thrown when the application context or its entity classes do not form a valid model.
    /// </summary>
    public class ModelConfigurationException : Exception
    {
        public ModelConfigurationException(string message) : base(message) { }
    }
}
