/*
 * Exception type whose message the payment code returns to the caller unchanged.
 */
using System;

namespace PosInterface
{
    class CustomException : Exception
    {
        public CustomException()
        {
        }

        public CustomException(string Message)
            : base(Message)
        {
        }
    }
}
