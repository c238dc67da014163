/*
 * Runs a callback over one to four persistence objects that share a single SQLite transaction, so
 * their work commits or rolls back together. The abstract base opens a read-write connection
 * through DbConnectionProvider and begins the transaction. It then has the subclass resolve and
 * attach each persistence in Load, invokes the callback and commits. The generic subclasses differ
 * only in arity: each stores its callback, fills its persistence fields in Load and passes them to
 * the callback, so Load must precede InvokeCallbackAsync, an order ExecuteAsync keeps. Caller
 * cancellation and a fixed timeout from Constants both cancel the work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.Utils;
using Microsoft.Data.Sqlite;
using Ninject.Syntax;

namespace TorneTor.Persistence.Db
{
    internal abstract class PersistenceTransactionGroup
    {
        private readonly IResolutionRoot _resolutionRoot;
        protected abstract Task InvokeCallbackAsync(CancellationToken cToken);
        protected abstract void Load(PersistenceOperation transaction);

        protected PersistenceTransactionGroup(IResolutionRoot resolutionRoot)
        {
            _resolutionRoot = resolutionRoot;
        }

        /// <summary>
        /// The linked token fires on the caller's cancellation or after
        /// Constants.DbTransactionTimeoutSeconds, whichever comes first. It governs beginning the
        /// transaction, the callback and the commit.
        /// </summary>
        public async Task ExecuteAsync(CancellationToken cToken = default)
        {
            using CancellationTokenSource transactionalTimeoutSource = new(TimeSpan.FromSeconds(Constants.DbTransactionTimeoutSeconds));
            using CancellationTokenSource combinedSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, transactionalTimeoutSource.Token);

            // Opened before the try, so a failure here leaves nothing to dispose;
            // BeginTransactionAsync disposes its own connection in that case.
            PersistenceOperation transaction = await BeginTransactionAsync(SqliteOpenMode.ReadWrite, combinedSource.Token);

            try
            {
                // Load sits outside the inner catch, so if resolving or attaching a persistence
                // throws, no explicit rollback is issued and the transaction is only disposed.
                Load(transaction);

                try
                {
                    await InvokeCallbackAsync(combinedSource.Token);
                    // Commit happens only after the callback's task completes; if the callback or
                    // the commit fails or is cancelled, control falls to the rollback.
                    await transaction.CommitAsync(combinedSource.Token);
                }
                catch
                {
                    // CancellationToken.None keeps the rollback from being skipped when the
                    // failure was itself a cancellation or timeout of the combined token; the
                    // original exception is rethrown afterwards.
                    await transaction.RollbackAsync(CancellationToken.None);

                    throw;
                }
            }
            finally
            {
                // Disposal runs on every path once the transaction has been begun.
                await transaction.DisposeAsync();
            }
        }

        /// <summary>
        /// Resolves the persistence and attaches the group's PersistenceOperation through
        /// ApplyOperation; every persistence in a group receives the same instance.
        /// </summary>
        protected TPersistence ApplyOperation<TPersistence>(PersistenceOperation transaction) where TPersistence : ISQLitePersistence
        {
            TPersistence sqlitePersistence = ResolverUtils.SafeGet<TPersistence>(_resolutionRoot);

            sqlitePersistence.ApplyOperation(transaction);

            return sqlitePersistence;
        }

        private async Task<PersistenceOperation> BeginTransactionAsync(SqliteOpenMode openMode, CancellationToken cToken)
        {
            SqliteConnection connection = await ResolverUtils.SafeGet<DbConnectionProvider>(_resolutionRoot).GetConnectionAsync(cToken, openMode, false);

            try
            {
                SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cToken);

                // On success the connection travels with the transaction inside
                // PersistenceOperation.
                return new PersistenceOperation(transaction, connection);
            }
            catch
            {
                // No PersistenceOperation exists yet to carry the connection back to ExecuteAsync,
                // so it is disposed here before rethrowing.
                await connection.DisposeAsync();

                throw;
            }
        }
    }

    internal class PersistenceTransactionGroup<TPersistence> : PersistenceTransactionGroup
        where TPersistence : ISQLitePersistence
    {
        private readonly Func<TPersistence, CancellationToken, Task> _callback;
        /// <summary>
        /// Holds its default until Load runs, so InvokeCallbackAsync must not be called before
        /// then.
        /// </summary>
        private TPersistence _persistence;

        public PersistenceTransactionGroup(IResolutionRoot resolutionRoot, Func<TPersistence, CancellationToken, Task> callback) : base(resolutionRoot)
        {
            _callback = callback;
        }

        protected override Task InvokeCallbackAsync(CancellationToken cToken)
        {
            return _callback(_persistence, cToken);
        }

        protected override void Load(PersistenceOperation transaction)
        {
            _persistence = ApplyOperation<TPersistence>(transaction);
        }
    }

    internal class PersistenceTransactionGroup<TPersistence1, TPersistence2> : PersistenceTransactionGroup
        where TPersistence1 : ISQLitePersistence
        where TPersistence2 : ISQLitePersistence
    {
        private readonly Func<TPersistence1, TPersistence2, CancellationToken, Task> _callback;
        private TPersistence1 _persistence1;
        private TPersistence2 _persistence2;

        public PersistenceTransactionGroup(IResolutionRoot resolutionRoot, Func<TPersistence1, TPersistence2, CancellationToken, Task> callback) : base(resolutionRoot)
        {
            _callback = callback;
        }

        protected override Task InvokeCallbackAsync(CancellationToken cToken)
        {
            return _callback(_persistence1, _persistence2, cToken);
        }

        protected override void Load(PersistenceOperation transaction)
        {
            // Persistences are resolved and attached in type-parameter order, matching the
            // callback's argument order.
            _persistence1 = ApplyOperation<TPersistence1>(transaction);
            _persistence2 = ApplyOperation<TPersistence2>(transaction);
        }
    }

    internal class PersistenceTransactionGroup<TPersistence1, TPersistence2, TPersistence3> : PersistenceTransactionGroup
        where TPersistence1 : ISQLitePersistence
        where TPersistence2 : ISQLitePersistence
        where TPersistence3 : ISQLitePersistence
    {
        private readonly Func<TPersistence1, TPersistence2, TPersistence3, CancellationToken, Task> _callback;
        private TPersistence1 _persistence1;
        private TPersistence2 _persistence2;
        private TPersistence3 _persistence3;

        public PersistenceTransactionGroup(IResolutionRoot resolutionRoot, Func<TPersistence1, TPersistence2, TPersistence3, CancellationToken, Task> callback) : base(resolutionRoot)
        {
            _callback = callback;
        }

        protected override Task InvokeCallbackAsync(CancellationToken cToken)
        {
            return _callback(_persistence1, _persistence2, _persistence3, cToken);
        }

        protected override void Load(PersistenceOperation transaction)
        {
            _persistence1 = ApplyOperation<TPersistence1>(transaction);
            _persistence2 = ApplyOperation<TPersistence2>(transaction);
            _persistence3 = ApplyOperation<TPersistence3>(transaction);
        }
    }

    internal class PersistenceTransactionGroup<TPersistence1, TPersistence2, TPersistence3, TPersistence4> : PersistenceTransactionGroup
        where TPersistence1 : ISQLitePersistence
        where TPersistence2 : ISQLitePersistence
        where TPersistence3 : ISQLitePersistence
        where TPersistence4 : ISQLitePersistence
    {
        private readonly Func<TPersistence1, TPersistence2, TPersistence3, TPersistence4, CancellationToken, Task> _callback;
        private TPersistence1 _persistence1;
        private TPersistence2 _persistence2;
        private TPersistence3 _persistence3;
        private TPersistence4 _persistence4;

        public PersistenceTransactionGroup(IResolutionRoot resolutionRoot, Func<TPersistence1, TPersistence2, TPersistence3, TPersistence4, CancellationToken, Task> callback) : base(resolutionRoot)
        {
            _callback = callback;
        }

        protected override Task InvokeCallbackAsync(CancellationToken cToken)
        {
            return _callback(_persistence1, _persistence2, _persistence3, _persistence4, cToken);
        }

        protected override void Load(PersistenceOperation transaction)
        {
            _persistence1 = ApplyOperation<TPersistence1>(transaction);
            _persistence2 = ApplyOperation<TPersistence2>(transaction);
            _persistence3 = ApplyOperation<TPersistence3>(transaction);
            _persistence4 = ApplyOperation<TPersistence4>(transaction);
        }
    }
}
