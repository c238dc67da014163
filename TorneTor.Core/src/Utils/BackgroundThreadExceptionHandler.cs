namespace TorneTor.Utils;

/// <summary>
/// Provides methods to handle exceptions thrown on background threads; to be used by the main thread.
/// </summary>
/// <remarks>
/// Usage: On the background thread, wrap dangerous code in a try-catch-block to catch the exception and to call
/// <see cref="Throws"/> to pass the exception to the app. On the main UI thread, call
/// to <see cref="ThrowIfReceived"/> to throw the catched exception on the correct thread.
/// </remarks>
public static class BackgroundThreadExceptionHandler
{
    private static volatile AggregateException _aggregateException;
    private static volatile bool _receivedException;

    /// <summary>
    /// Indicates whether an exception occurred on the background thread and was given to the app.
    /// </summary>
    public static bool HasReceivedException
    {
        get { return _receivedException; }
    }

    /// <summary>
    /// To be called on the background thread: passes exceptions to the app.
    /// </summary>
    public static void Throws(Exception e)
    {
        // Each call builds a new AggregateException holding every earlier inner exception plus
        // this one, so the list grows until it is cleared.
        var exceptions = _aggregateException?.InnerExceptions.ToList() ?? new();
        exceptions.Add(e);
        Interlocked.Exchange(ref _aggregateException, new AggregateException(exceptions));
        // The flag is set after the exception is published, so a reader that sees it set finds an
        // exception to throw.
        _receivedException = true;
    }

    /// <summary>
    /// To be called on the UI thread: Checks if there are exceptions of other threads and typically throws
    /// the captured <c>AggregateException</c> with the list of cached background task exceptions.
    /// </summary>
    /// <exception cref="AggregateException">Thrown if there have occurred exceptions on background tasks.</exception>
    public static void ThrowIfReceived()
    {
        if (!HasReceivedException)
            return;

        // The finally block clears the stored exception even though the throw leaves the method,
        // so each batch is thrown only once.
        try
        {
            _receivedException = false;
            throw _aggregateException;
        }
        finally
        {
            ClearException();
        }
    }

    public static void ClearException()
    {
        _receivedException = false;
        Interlocked.Exchange(ref _aggregateException, null);
    }
}
