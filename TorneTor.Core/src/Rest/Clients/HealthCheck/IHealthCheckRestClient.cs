namespace TorneTor.Rest.Clients.HealthCheck;

public interface IHealthCheckRestClient
{
    /// <summary>
    /// True when the server answers that it is up; throws NotConnectedException when it cannot be
    /// reached.
    /// </summary>
    Task<bool> IsHealthyAsync(CancellationToken cToken);
}
