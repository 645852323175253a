/*
 * Raised by BitReader when a read breaks its range or format checks.
 */
using System;

namespace Net.Wire
{
    public sealed class WireException : Exception
    {
        public WireException(string message) : base(message)
        {
        }
    }
}
