/*
 * Internal serializable exception for missing response data, with the three standard constructors
 * forwarding to the base exception.
 */
using System;

namespace TorneTor.Service.Download.Exceptions
{
    [Serializable]
    class ResponseDataNotFoundException : Exception
    {
        public ResponseDataNotFoundException() { }
        public ResponseDataNotFoundException(string message) : base(message) { }
        public ResponseDataNotFoundException(string message, Exception inner) : base(message, inner) { }
    }
}
