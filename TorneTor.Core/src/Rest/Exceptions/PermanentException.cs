using System;
using TorneTor.Model.Registry;

namespace TorneTor.Rest.Exceptions
{
    /// <summary>
    /// A failure that retrying cannot mend; the entry is marked with the error status it carries.
    /// </summary>
    [Serializable]
    public class PermanentException : Exception
    {
        private readonly RegistryStatus _errorCode;

        public PermanentException(string message, RegistryStatus errorCode) : base(message)
        {
            _errorCode = errorCode;
        }

        public RegistryStatus GetErrorCode()
        {
            return _errorCode;
        }
    }
}
