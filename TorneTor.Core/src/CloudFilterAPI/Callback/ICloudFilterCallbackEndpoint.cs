/*
 * Declares a disposable callback endpoint with Init, HandleCFCallback and Cancel members.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.CloudFilterAPI.Callback;

internal interface ICloudFilterCallbackEndpoint : IDisposable
{
	void Init(CloudFilterEndpointContext context);

	void HandleCFCallback();

	void Cancel();
}
