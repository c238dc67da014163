namespace TorneTor.Utils
{
    /// <summary>
    /// Extensions methods for event handlers defined using `async Task`.
    /// </summary>
    public static class AsyncEventHandlerExtensions
    {
        /// <summary>
        /// Invokes all asynchronous handlers for an async event, all handlers will be called in the order
        /// they have been added and will start execution in a sequential manner.
        /// All handlers are executed, regardless of exceptions.
        /// </summary>
        /// <exception cref="AggregateException">
        /// Thrown if one or more event handlers throw exceptions. The AggregateException will contain a list
        /// of all exceptions that occurred during the handler executions.
        /// </exception>
        public static async Task InvokeAllAsync<TArg>(this Func<TArg, Task> eventHandler, TArg arg)
        {
            // A delegate field with no subscribers is null, so raising an empty event is a no-op
            // rather than an error.
            if (eventHandler == null)
                return;

            // GetInvocationList returns the handlers in subscription order; each one is awaited
            // before the next starts, so they never run concurrently.
            var eventHandlers = eventHandler.GetInvocationList().Cast<Func<TArg, Task>>();
            var thrownExceptions = new List<Exception>();

            foreach (var handler in eventHandlers)
            {
                // A failing handler must not stop later ones, so every exception is collected here
                // and reported together after the loop.
                try
                {
                    await handler(arg);
                }
                catch (Exception e)
                {
                    thrownExceptions.Add(e);
                }
            }

            // Throwing only after the loop means one AggregateException carries every failure, in
            // handler order.
            if (thrownExceptions.Count > 0)
                throw new AggregateException("One or more event handlers threw exceptions", thrownExceptions);
        }

        /// <summary>
        /// Invokes all asynchronous handlers for an async event, all handlers will be called in the order
        /// they have been added and will start execution in a sequential manner.
        /// All handlers are executed, regardless of exceptions.
        /// </summary>
        /// <exception cref="AggregateException">
        /// Thrown if one or more event handlers throw exceptions. The AggregateException will contain a list
        /// of all exceptions that occurred during the handler executions.
        /// </exception>
        public static async Task InvokeAllAsync<TArg>(this Func<TArg, CancellationToken, Task> eventHandler, TArg arg, CancellationToken cToken)
        {
            if (eventHandler == null)
                return;

            // Same contract as the single-argument overload; the token is passed to each handler
            // but is never checked here, so handlers still run after cancellation unless they
            // check it themselves.
            var eventHandlers = eventHandler.GetInvocationList().Cast<Func<TArg, CancellationToken, Task>>();
            var thrownExceptions = new List<Exception>();

            foreach (var handler in eventHandlers)
            {
                try
                {
                    await handler(arg, cToken);
                }
                catch (Exception e)
                {
                    thrownExceptions.Add(e);
                }
            }

            if (thrownExceptions.Count > 0)
                throw new AggregateException("One or more event handlers threw exceptions", thrownExceptions);
        }

        /// <summary>
        /// Invokes all asynchronous handlers for an async event, all handlers will be called in the order
        /// they have been added and will start execution in a sequential manner.
        /// All handlers are executed, regardless of exceptions.
        /// </summary>
        /// <exception cref="AggregateException">
        /// Thrown if one or more event handlers throw exceptions. The AggregateException will contain a list
        /// of all exceptions that occurred during the handler executions.
        /// </exception>
        public static async Task InvokeAllAsync<TArg1, TArg2>(this Func<TArg1, TArg2, Task> eventHandler, TArg1 arg1, TArg2 arg2)
        {
            if (eventHandler == null)
                return;

            // Same sequential, collect-all contract as the overloads above, with two arguments.
            var eventHandlers = eventHandler.GetInvocationList().Cast<Func<TArg1, TArg2, Task>>();
            var thrownExceptions = new List<Exception>();

            foreach (var handler in eventHandlers)
            {
                try
                {
                    await handler(arg1, arg2);
                }
                catch (Exception e)
                {
                    thrownExceptions.Add(e);
                }
            }

            if (thrownExceptions.Count > 0)
                throw new AggregateException("One or more event handlers threw exceptions", thrownExceptions);
        }
    }
}
