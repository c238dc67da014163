/*
 * Brings a database file to the current schema version; a context lists updates between two
 * versions and validates update types for such a range.
 */
using System;

namespace TorneTor.Persistence.Db.Update
{
	public interface IDbUpdater
	{
		void EnsureDbUpToDate(string dbFile);
	}

	public interface IDbUpdateContext
	{
		System.Collections.Generic.IEnumerable<DbUpdate> GetAllUpdates();

		System.Collections.Generic.IEnumerable<DbUpdate> GetUpdates(long currentVersion, long targetVersion);

		void ValidateUpdateTypes(long currentVersion, long targetVersion, System.Collections.Generic.IEnumerable<Type> types);
	}
}
