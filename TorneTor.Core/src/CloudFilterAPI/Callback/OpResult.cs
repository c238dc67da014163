using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Callback
{
    /// <summary>
    /// Result of a cloud-filter callback endpoint: the operation parameters to send back with
    /// CfExecute (none means nothing is sent) and, for a failure, the error for the sync status.
    /// </summary>
    public readonly struct OpResult
    {
        public static readonly OpResult NoResult = new OpResult(null);

        public CF_OPERATION_PARAMETERS? Param { get; }

        public OpError? Error { get; }

        public OpResult(CF_OPERATION_PARAMETERS? result, OpError? error = null)
        {
            Param = result;
            Error = error;
        }
    }
}
