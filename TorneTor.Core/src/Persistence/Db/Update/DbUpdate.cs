/*
 * Base for a database update step whose Run executes SQL through RunSql, which calls Dapper on the
 * connection and transaction set by LoadTransaction. LoadTransaction must therefore be called
 * before Run.
 */
using System;
using Dapper;
using Microsoft.Data.Sqlite;

namespace TorneTor.Persistence.Db.Update
{
    public abstract class DbUpdate
    {
        private SqliteConnection Connection { get; set; }
        private SqliteTransaction Transaction { get; set; }

        protected void RunSql(string queryString, object parameter = null)
        {
            Connection.Execute(queryString, parameter, Transaction);
        }
        public void LoadTransaction(SqliteConnection connection, SqliteTransaction transaction)
        {
            Connection = connection;
            Transaction = transaction;
        }

        public long GetVersion()
        {
            return GetUpdateVersionAttribute().SequenceNumber;
        }

        private DbUpdateVersionAttribute GetUpdateVersionAttribute()
        {
            return GetUpdateVersionAttribute(GetType());
        }

        /// <summary>
        /// Only an attribute declared on t itself counts, because inherit is false. Null is
        /// returned when it is absent, so GetVersion needs the attribute on each concrete update
        /// type.
        /// </summary>
        public static DbUpdateVersionAttribute GetUpdateVersionAttribute(Type t)
        {
            if (Attribute.GetCustomAttribute(t, typeof(DbUpdateVersionAttribute), false) is DbUpdateVersionAttribute attr)
            {
                return attr;
            }

            return null;
        }

        public abstract void Run();
    }
}
