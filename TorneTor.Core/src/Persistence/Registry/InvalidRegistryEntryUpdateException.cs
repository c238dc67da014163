/*
 * Exception for a rejected registry entry update; its message is the given text, a colon, then the
 * entry's ToString output.
 */
using System;

using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Registry
{
    [Serializable]
    public class InvalidRegistryEntryUpdateException : Exception
    {
        public InvalidRegistryEntryUpdateException(string message, RegistryEntry entry)
              : base($"{message}: {entry}")
        {
        }
    }
}
