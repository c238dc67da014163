/*
 * Handles collection move changes on the upload side by only logging that moving a collection is
 * not supported and then concluding the change in the registry, so no move is ever sent to the
 * backend.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.Upload.Endpoints;

internal sealed class CollectionMovedEndpoint : UpstreamEndpoint
{
	private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionMovedEndpoint));

	public CollectionMovedEndpoint(IResolutionRoot resolutionRoot)
	    : base(RegistryType.Collection, RegistryChangeType.Moved, resolutionRoot)
	{
	}

	public override Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
	{
		_logger.Warn("Moving a collection is not supported on " + entry.LogName);
		return ConcludeChangeInRegistryAsync(entry, cToken);
	}
}
