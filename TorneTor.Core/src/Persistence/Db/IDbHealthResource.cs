/*
 * Checks a database file asynchronously and reports its health as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.Db
{
	public interface IDbHealthResource
	{
		Task<bool> HealthCheckDatabaseAsync(string dbFile, CancellationToken cToken);
	}
}
