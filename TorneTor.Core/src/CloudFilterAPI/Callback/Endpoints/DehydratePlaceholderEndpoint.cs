/*
 * Acknowledges every dehydrate request with STATUS_SUCCESS after a debug log of the path, reason
 * and flags, so the endpoint itself never refuses dehydration. The ACK_DEHYDRATE operation type
 * and GetParamInstanceWithStatus let the base class build the same struct when it needs an error
 * result.
 */
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;
using TorneTor.Utils;
using static Vanara.PInvoke.CldApi;



namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{

    internal class DehydratePlaceholderEndpoint : CloudFilterResultCallbackEndpoint<CF_OPERATION_PARAMETERS.ACKDEHYDRATE>
    {
        public DehydratePlaceholderEndpoint() : base(CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DEHYDRATE)
        {
        }

        protected override CF_OPERATION_PARAMETERS.ACKDEHYDRATE? GetParamInstanceWithStatus(NTStatus completionStatus)
        {
            return new CF_OPERATION_PARAMETERS.ACKDEHYDRATE
            {
                CompletionStatus = completionStatus
            };
        }

        protected override Task<OpResult> InvokeEndpointAsync(CancellationToken cToken)
        {
            Logger.Debug($"OnDehydrate {Obfuscator.Path(FullPath)} Reason: {Context.CallbackParams.Dehydrate.Reason} Flags: {Context.CallbackParams.Dehydrate.Flags}");
            // Builds the same success parameters that OkOpResult would produce, with no error
            // attached.
            var result = CF_OPERATION_PARAMETERS.Create(
              new CF_OPERATION_PARAMETERS.ACKDEHYDRATE()
              {
                  CompletionStatus = NTStatus.STATUS_SUCCESS
              }
            );
            OpResult opResult = new OpResult(
                error: null,
                result: result
            );
            return Task.FromResult(opResult);
        }
    }
}
