/*
 * Declares a serializable exception type whose three constructors pass any message and inner
 * exception straight to the Exception base class.
 */
using System;

namespace TorneTor.Resource.Folders
{
    [Serializable]
    class FolderDeletedExeption : Exception
    {
        public FolderDeletedExeption()
        {
        }

        public FolderDeletedExeption(string message) : base(message)
        {
        }

        public FolderDeletedExeption(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
