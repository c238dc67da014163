/*
 * Serializable exception type that carries only a message, which it passes to the base Exception.
 */
using System;

namespace TorneTor.Service.Transfer
{
    [Serializable()]
    class IncompleteFileTransferException : Exception
    {
        public IncompleteFileTransferException(string message)
            : base(message){}
    }
}
