/*
 * Keeps key-value settings in one two-column table, Key as primary key and Value as text, through
 * the base class's query helpers. EnsureTableExistsAsync creates the table if absent and has to
 * run before the other methods, whose statements need the table. Values are written as
 * invariant-culture strings and read back as raw strings, leaving parsing to callers.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Ninject;

using TorneTor.Persistence.Db;

namespace TorneTor.Persistence.Settings
{
    /// <summary>
    /// Stores application settings in a SQLite database
    /// </summary>
    public class SettingsPersistenceDb : SQLitePersistence, ISettingsPersistence
    {
        /// <summary>
        /// Interpolated into the SQL because table names cannot be bound as parameters; keys and
        /// values go through @ parameters.
        /// </summary>
        private const string SETTINGS_TABLE = "Settings";

        [Inject]
        public SettingsPersistenceDb(DbConnectionProvider connectionProvider) : base(connectionProvider)
        {
        }

        public override Task EnsureTableExistsAsync(CancellationToken cToken)
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {SETTINGS_TABLE} ( Key VARCHAR(256) PRIMARY KEY, Value TEXT)";

            return NonQueryAsync(query, cToken);
        }

        public void SetValue(string key, IConvertible value)
        {
            // INSERT OR REPLACE upserts on the Key primary key; the positional VALUES order must
            // match the Key, Value columns.
            string query = $"INSERT OR REPLACE INTO {SETTINGS_TABLE} VALUES (@Key, @Value)";
            // Invariant culture keeps 1.5 as '1.5' under any user locale; a null value is stored
            // as NULL.
            var parameters = new
            {
                Key = key,
                Value = value?.ToString(CultureInfo.InvariantCulture)
            };

            NonQuery(query, parameters);
        }

        public string GetValue(string key)
        {
            string query = $"SELECT Value FROM {SETTINGS_TABLE} WHERE Key = @Key";
            return QueryFirstOrDefault<string>(query, new { Key = key });
        }

        public Task<long> CountAsync(CancellationToken cToken)
        {
            string query = $"SELECT COUNT(*) FROM {SETTINGS_TABLE}";
            return QuerySingleAsync<long>(query, null, cToken);
        }

        public Task DeleteAllAsync(CancellationToken cToken)
        {
            string query = $"DELETE FROM {SETTINGS_TABLE}";
            return NonQueryAsync(query, cToken);
        }
    }
}
