/*
 * Hands callers persistence objects resolved from the Ninject resolution root, either directly or
 * bound to one shared database transaction. The Execute and Invoke overloads resolve each
 * requested persistence through GetPersistence and pass them straight to the delegate, returning
 * nothing or the delegate's result; this class opens no transaction for them. The
 * TransactionalAsync overloads instead build a PersistenceTransactionGroup of matching arity. That
 * group opens a connection, begins a transaction, attaches it to every persistence, runs the
 * callback, and then commits or rolls back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Utils;
using log4net;
using Ninject;
using Ninject.Syntax;

namespace TorneTor.Persistence.Db
{
    public class DbExecutor : IDbExecutor
    {
        /// <summary>
        /// Root from which every persistence is resolved, both here and, passed on, inside each
        /// transaction group.
        /// </summary>
        private readonly IResolutionRoot _resolutionRoot;

        [Inject]
        public DbExecutor(IResolutionRoot resolutionRoot)
        {
            _resolutionRoot = resolutionRoot;
        }

        public void Execute<TPersistence>(Action<TPersistence> dbAction) where TPersistence : ISQLitePersistence
        {
            // Resolved on each call through GetPersistence; no transaction is begun here, unlike
            // the TransactionalAsync overloads.
            dbAction(GetPersistence<TPersistence>());
        }

        public Task ExecuteAsync<TPersistence>(Func<TPersistence, CancellationToken, Task> dbAction, CancellationToken cToken)
            where TPersistence : ISQLitePersistence
        {
            // The delegate's task is returned without awaiting, so a failure while resolving the
            // persistence is thrown from this call itself rather than surfacing as a faulted task.
            return dbAction(GetPersistence<TPersistence>(), cToken);
        }

        public Task ExecuteAsync<TPersistence1, TPersistence2>(Func<TPersistence1, TPersistence2, CancellationToken, Task> dbAction, CancellationToken cToken)
            where TPersistence1 : ISQLitePersistence
            where TPersistence2 : ISQLitePersistence
        {
            // C# evaluates arguments left to right, so TPersistence1 is resolved before
            // TPersistence2.
            return dbAction(GetPersistence<TPersistence1>(), GetPersistence<TPersistence2>(), cToken);
        }

        public void Execute<TPersistence1, TPersistence2>(Action<TPersistence1, TPersistence2> dbAction)
            where TPersistence1 : ISQLitePersistence
            where TPersistence2 : ISQLitePersistence
        {
            dbAction(GetPersistence<TPersistence1>(), GetPersistence<TPersistence2>());
        }

        public T Invoke<TPersistence, T>(Func<TPersistence, T> dbAction) where TPersistence : ISQLitePersistence
        {
            return dbAction(GetPersistence<TPersistence>());
        }

        public Task<T> InvokeAsync<TPersistence, T>(Func<TPersistence, CancellationToken, Task<T>> dbAction, CancellationToken cToken)
            where TPersistence : ISQLitePersistence
        {
            return dbAction(GetPersistence<TPersistence>(), cToken);
        }

        public Task<T> InvokeAsync<TPersistence1, TPersistence2, T>(Func<TPersistence1, TPersistence2, CancellationToken, Task<T>> dbAction, CancellationToken cToken)
            where TPersistence1 : ISQLitePersistence
            where TPersistence2 : ISQLitePersistence
        {
            return dbAction(GetPersistence<TPersistence1>(), GetPersistence<TPersistence2>(), cToken);
        }

        public T Invoke<TPersistence1, TPersistence2, T>(Func<TPersistence1, TPersistence2, T> dbAction)
            where TPersistence1 : ISQLitePersistence
            where TPersistence2 : ISQLitePersistence
        {
            return dbAction(GetPersistence<TPersistence1>(), GetPersistence<TPersistence2>());
        }

        /// <summary>
        /// Single point where the direct overloads obtain persistence instances from the resolution
        /// root via ResolverUtils.SafeGet.
        /// </summary>
        private TPersistence GetPersistence<TPersistence>() where TPersistence : ISQLitePersistence
        {
            return ResolverUtils.SafeGet<TPersistence>(_resolutionRoot);
        }

        public Task TransactionalAsync<TPersistence1, TPersistence2, TPersistence3>(Func<TPersistence1, TPersistence2, TPersistence3, CancellationToken, Task> callback, CancellationToken cToken)
            where TPersistence1 : ISQLitePersistence
            where TPersistence2 : ISQLitePersistence
            where TPersistence3 : ISQLitePersistence
        {
            // A new group is built per call; inside ExecuteAsync it begins, commits or rolls back,
            // and disposes its own transaction.
            PersistenceTransactionGroup<TPersistence1, TPersistence2, TPersistence3> transactionGroup = new(_resolutionRoot, callback);

            return transactionGroup.ExecuteAsync(cToken);
        }

        public Task TransactionalAsync<TPersistence1, TPersistence2, TPersistence3, TPersistence4>(
            Func<TPersistence1, TPersistence2, TPersistence3, TPersistence4, CancellationToken, Task> callback,
            CancellationToken cToken)
            where TPersistence1 : ISQLitePersistence
            where TPersistence2 : ISQLitePersistence
            where TPersistence3 : ISQLitePersistence
            where TPersistence4 : ISQLitePersistence
        {
            PersistenceTransactionGroup<TPersistence1, TPersistence2, TPersistence3, TPersistence4> transactionGroup = new(_resolutionRoot, callback);

            return transactionGroup.ExecuteAsync(cToken);
        }

        public Task TransactionalAsync<TPersistence1, TPersistence2>(Func<TPersistence1, TPersistence2, CancellationToken, Task> callback, CancellationToken cToken)
            where TPersistence1 : ISQLitePersistence
            where TPersistence2 : ISQLitePersistence
        {
            PersistenceTransactionGroup<TPersistence1, TPersistence2> transactionGroup = new(_resolutionRoot, callback);

            return transactionGroup.ExecuteAsync(cToken);
        }

        /// <summary>
        /// Even with one persistence this differs from ExecuteAsync, because the callback's
        /// statements commit or roll back as one unit.
        /// </summary>
        public Task TransactionalAsync<TPersistence>(Func<TPersistence, CancellationToken, Task> callback, CancellationToken cToken)
            where TPersistence : ISQLitePersistence
        {
            PersistenceTransactionGroup<TPersistence> transactionGroup = new(_resolutionRoot, callback);

            return transactionGroup.ExecuteAsync(cToken);
        }
    }
}
