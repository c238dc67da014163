/*
 * Immutable outcome of testing a change: its decision, an optional registry error code, and
 * whether concluding the change is allowed.
 */
using System;
using TorneTor.Model.Registry;

namespace TorneTor.Service.Upload
{
    public readonly record struct ChangeTestResult(ChangeTestResultType Type, RegistryStatus? ErrorCode, bool AllowConcludeChange)
    {
        public bool Allow => Type == ChangeTestResultType.ALLOW;

        public static ChangeTestResult Allowed => new ChangeTestResult(ChangeTestResultType.ALLOW, null, true);
        /// <summary>
        /// Denies and reverts the change, yet AllowConcludeChange stays true, so Allow is false
        /// while concluding is still permitted.
        /// </summary>
        public static ChangeTestResult Revert => new ChangeTestResult(ChangeTestResultType.DENY_AND_REVERT, null, AllowConcludeChange: true);
    }
}
