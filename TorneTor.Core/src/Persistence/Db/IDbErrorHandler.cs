/*
 * Single parameterless hook for handling a database error.
 */
namespace TorneTor.Persistence.Db
{
	public interface IDbErrorHandler
	{
		void HandleDbError();
	}
}
