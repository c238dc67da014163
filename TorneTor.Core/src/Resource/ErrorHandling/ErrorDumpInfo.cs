/*
 * Snapshot of a failure: the exception's type, message and stack trace, plus memory and thread
 * state captured at the moment FromException runs, so a later report can show crash-time figures.
 */
using System;
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace TorneTor.Resource.ErrorHandling
{
    public record ErrorDumpInfo
    {
        /// <summary>
        /// Derived from the three exception properties, so it is kept out of JSON; Trim drops blank
        /// edges, e.g. when the stack trace is null.
        /// </summary>
        [JsonIgnore]
        public string ErrorString
        {
            get
            {
                return
                    $"""
                    {ExceptionTypeName}
                    {ExceptionMessage}
                    {ExceptionStackTrace}
                    """.Trim();
            }
        }

        public string ExceptionTypeName { get; init; }
        public string ExceptionMessage { get; init; }
        public string ExceptionStackTrace { get; init; }
        public MemoryDumpInfo MemoryInfo { get; init; }
        public ThreadDumpInfo ThreadInfo { get; init; }

        public static ErrorDumpInfo FromException(Exception e)
        {
            return new ErrorDumpInfo
            {
                ExceptionTypeName = e.GetType().Name,
                ExceptionMessage = e.Message,
                ExceptionStackTrace = e.StackTrace,
                MemoryInfo = MemoryDumpInfo.Collect(),
                ThreadInfo = ThreadDumpInfo.Collect(),
            };
        }
    }
}
