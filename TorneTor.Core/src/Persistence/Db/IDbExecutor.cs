/*
 * Runs caller code against persistence objects chosen by type parameter, each constrained to
 * ISQLitePersistence; the caller's delegate receives the instances and never builds them. Execute
 * and ExecuteAsync run actions, Invoke and InvokeAsync return the delegate's value, and
 * TransactionalAsync accepts up to four persistence types in one call. Async forms take a
 * CancellationToken, and their delegates receive one as the last argument.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.Db
{
	public interface IDbExecutor
	{
		void Execute<TPersistence>(Action<TPersistence> dbAction) where TPersistence : ISQLitePersistence;

		void Execute<TPersistence1, TPersistence2>(Action<TPersistence1, TPersistence2> dbAction) where TPersistence1 : ISQLitePersistence where TPersistence2 : ISQLitePersistence;

		Task ExecuteAsync<TPersistence>(Func<TPersistence, CancellationToken, Task> dbAction, CancellationToken cToken) where TPersistence : ISQLitePersistence;

		Task ExecuteAsync<TPersistence1, TPersistence2>(Func<TPersistence1, TPersistence2, CancellationToken, Task> dbAction, CancellationToken cToken) where TPersistence1 : ISQLitePersistence where TPersistence2 : ISQLitePersistence;

		/// <summary>
		/// T is whatever the delegate returns, for example a count or a loaded entity, and Invoke
		/// hands it back to the caller.
		/// </summary>
		T Invoke<TPersistence, T>(Func<TPersistence, T> dbAction) where TPersistence : ISQLitePersistence;

		T Invoke<TPersistence1, TPersistence2, T>(Func<TPersistence1, TPersistence2, T> dbAction) where TPersistence1 : ISQLitePersistence where TPersistence2 : ISQLitePersistence;

		Task<T> InvokeAsync<TPersistence, T>(Func<TPersistence, CancellationToken, Task<T>> dbAction, CancellationToken cToken) where TPersistence : ISQLitePersistence;

		Task<T> InvokeAsync<TPersistence1, TPersistence2, T>(Func<TPersistence1, TPersistence2, CancellationToken, Task<T>> dbAction, CancellationToken cToken) where TPersistence1 : ISQLitePersistence where TPersistence2 : ISQLitePersistence;

		/// <summary>
		/// Only the transactional form has overloads for three and four persistence types, and none
		/// of its overloads returns a value.
		/// </summary>
		Task TransactionalAsync<TPersistence>(Func<TPersistence, CancellationToken, Task> dbAction, CancellationToken cToken) where TPersistence : ISQLitePersistence;

		Task TransactionalAsync<TPersistence1, TPersistence2>(Func<TPersistence1, TPersistence2, CancellationToken, Task> dbAction, CancellationToken cToken) where TPersistence1 : ISQLitePersistence where TPersistence2 : ISQLitePersistence;

		Task TransactionalAsync<TPersistence1, TPersistence2, TPersistence3>(Func<TPersistence1, TPersistence2, TPersistence3, CancellationToken, Task> dbAction, CancellationToken cToken) where TPersistence1 : ISQLitePersistence where TPersistence2 : ISQLitePersistence where TPersistence3 : ISQLitePersistence;

		Task TransactionalAsync<TPersistence1, TPersistence2, TPersistence3, TPersistence4>(Func<TPersistence1, TPersistence2, TPersistence3, TPersistence4, CancellationToken, Task> dbAction, CancellationToken cToken) where TPersistence1 : ISQLitePersistence where TPersistence2 : ISQLitePersistence where TPersistence3 : ISQLitePersistence where TPersistence4 : ISQLitePersistence;
	}
}
