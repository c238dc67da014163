using TorneTor.Model.Registry;
using System;

namespace TorneTor.Service.Upload
{
    /// <summary>
    /// DENY_AND_REVERT also undoes the local change, while DENY only blocks it.
    /// </summary>
    public enum ChangeTestResultType
    {
        ALLOW,

        DENY,

        DENY_AND_REVERT,
    }

    /// <summary>
    /// Endpoints can be replaced per change type.
    /// </summary>
    public interface IUploadService : IServiceComponent
    {
        /// <summary>
        /// Replaces the currently active endpoint for a changetype
        /// </summary>
        /// <param name="changeType"></param>
        /// <param name="endpointType"></param>
        void ReplaceEndpoint(RegistryChangeType changeType, Type endpointType);
    }
}
