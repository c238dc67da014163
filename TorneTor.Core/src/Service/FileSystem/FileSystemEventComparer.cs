/*
 * Case-insensitive ordinal comparisons of the names and paths of two file system events, written
 * as extension methods so that matching code can call them directly on an event.
 */
using System;
using TorneTor.FileSystem.Local;

namespace TorneTor.Service.FileSystem
{
    public static class FileSystemEventComparer
    {
        private static bool NoCaseCompare(string stringOne, string stringTwo)
        {
            return String.Equals(stringOne, stringTwo, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasSameNameAs(this FileSystemEvent firstEvent, FileSystemEvent secondEvent)
        {
            return NoCaseCompare(firstEvent.Name, secondEvent.Name);
        }

        public static bool HasSamePathAs(this FileSystemEvent firstEvent, FileSystemEvent secondEvent)
        {
            return NoCaseCompare(firstEvent.Path, secondEvent.Path);
        }

        public static bool HasSameNameButDifferentPathAs(this FileSystemEvent firstEvent, FileSystemEvent secondEvent)
        {
            return NoCaseCompare(firstEvent.Name, secondEvent.Name) && !NoCaseCompare(firstEvent.Path, secondEvent.Path);
        }

        /// <summary>
        /// True when the first event's Path equals either the second event's NewPath or its Path,
        /// ignoring case. For example, a deletion at C:\a.txt matches a rename from C:\b.txt to
        /// C:\A.TXT.
        /// </summary>
        public static bool IsMatchingAnyPathOf(this FileSystemEvent firstEvent, FileSystemEvent secondEvent)
        {
            return NoCaseCompare(firstEvent.Path, secondEvent.NewPath) || NoCaseCompare(firstEvent.Path, secondEvent.Path);
        }
    }
}
