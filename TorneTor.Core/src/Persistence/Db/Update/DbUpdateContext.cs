/*
 * Finds database update scripts by reflection, orders them and checks that they form an unbroken
 * chain of versions. The scripts are the types in DbUpdate's assembly that carry a
 * DbUpdateVersionAttribute. GetUpdates keeps those above the current version and up to the target,
 * sorts them by sequence number and validates them before returning instances.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System.Reflection;

namespace TorneTor.Persistence.Db.Update
{
    public class DbUpdateContext : IDbUpdateContext
    {
        private readonly IDbVersion _dbVersion;

        public DbUpdateContext(IDbVersion dbVersion)
        {
            _dbVersion = dbVersion;
        }

        private int GetLatestVersion()
        {
            // Max throws InvalidOperationException when no script type is found.
            return GetUpdateTypes().Max(GetSequenceNumber);
        }

        public IEnumerable<DbUpdate> GetAllUpdates()
        {
            return GetUpdates(_dbVersion.MinimumDbVersion, GetLatestVersion());
        }

        public IEnumerable<DbUpdate> GetUpdates(long currentVersion, long targetVersion)
        {
            // Only scripts strictly above the current version and not above the target are kept,
            // so with current 17 the first one must be 18.
            var types = GetUpdateTypes().Where(t => GetSequenceNumber(t) > currentVersion && GetSequenceNumber(t) <= targetVersion)
                                       .OrderBy(GetSequenceNumber);

            ValidateUpdateTypes(currentVersion, targetVersion, types);

            // The result is deferred: each enumeration reflects again and creates new instances,
            // so a caller that enumerates twice gets separate objects.
            return types.Select(CreateInstance);
        }

        private DbUpdate CreateInstance(Type t)
        {
            // Each script type needs a public parameterless constructor.
            return (DbUpdate)Activator.CreateInstance(t);
        }

        private IEnumerable<Type> GetUpdateTypes()
        {
            return GetLoadableTypes(typeof(DbUpdate).Assembly).Where(IsDbUpdateScript);
        }

        private IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            ArgumentNullException.ThrowIfNull(assembly, nameof(assembly));
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Keeps the types that did load, so one broken type does not hide every script.
                return ex.Types.Where(t => t != null);
            }
        }

        public void ValidateUpdateTypes(long currentVersion, long targetVersion, IEnumerable<Type> types)
        {
            long expectedVersion = currentVersion;

            foreach (var type in types)
            {
                var scriptVersion = GetSequenceNumber(type);
                // Example: current 17 and target 21 need 18, 19, 20 and 21 in turn. If 20 is
                // missing, the check fails at 21; if 19 appears twice, it fails at the second
                // copy.
                if (scriptVersion != expectedVersion + 1)
                {
                    throw new OutOfOrderUpdateException(type.Name + " has out of order sequence number");
                }

                expectedVersion = scriptVersion;

                if (!typeof(DbUpdate).IsAssignableFrom(type))
                {
                    throw new InvalidUpdateTypeException(type.Name + " does not implement DbUpdate");
                }
            }

            // With no scripts, expectedVersion stays at currentVersion, so this check passes only when
            // current already equals target.
            if (expectedVersion != targetVersion)
            {
                throw new UnsupportedDatabaseVersionException($"Cannot find an update path from {currentVersion} to {targetVersion}");
            }
        }

        private bool IsDbUpdateScript(Type t)
        {
            return DbUpdate.GetUpdateVersionAttribute(t) != null;
        }

        private int GetSequenceNumber(Type t)
        {
            // Assumes the attribute is present, which the filter in GetUpdateTypes guarantees for
            // the types it returns.
            var attr = DbUpdate.GetUpdateVersionAttribute(t);
            return attr.SequenceNumber;
        }
    }
}
