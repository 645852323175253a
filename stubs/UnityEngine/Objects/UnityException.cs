// Stand-in for Unity's engine exceptions: what the engine throws when it is asked for something it cannot do.
using System;

namespace UnityEngine
{
    /// <summary>
    /// This derives straight from Exception, unlike Unity's UnityException, which is a
    /// SystemException, so a catch for SystemException misses it here.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException()
            : base("A Unity Runtime error occurred!")
        {
        }

        public UnityException(string message)
            : base(message)
        {
        }

        public UnityException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class MissingComponentException : SystemException
    {
        public MissingComponentException()
        {
        }

        public MissingComponentException(string message)
            : base(message)
        {
        }

        public MissingComponentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class MissingReferenceException : SystemException
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message)
            : base(message)
        {
        }

        public MissingReferenceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
