/*
 * Exception the container throws when a requested type cannot be resolved.
 */
using System;

namespace KeyStone.Ioc.Exceptions
{
    [Serializable]
    public class TypeResolutionException : Exception
    {
        /// <summary>
        /// The container's own throws pass null as the inner exception.
        /// </summary>
        public TypeResolutionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
