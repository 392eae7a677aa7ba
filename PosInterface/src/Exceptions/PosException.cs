/*
 * Plain Exception subclass adding only parameterless and message constructors.
 */
using System;

namespace Exceptions
{
    internal class PosException : Exception
    {
        public PosException()
        {
        }

        public PosException(string message) : base(message)
        {
        }
    }
}
