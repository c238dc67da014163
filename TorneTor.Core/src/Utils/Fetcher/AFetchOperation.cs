/*
 * Base for fetch operations that take a typed payload and watch an internal cancellation token,
 * which both the caller's token and Dispose can trigger.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Utils.Fetcher;

public abstract class AFetchOperation< T > : IFetchOperation
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    protected abstract Task FetchAsync( T fetchData );

    public Task FetchAsync( object? fetchData, CancellationToken cToken )
    {
        // Each call links the caller's token to the internal source; the payload cast throws if
        // the value is not a T.
        cToken.Register( () =>
        {
            if( !_cancellationTokenSource.IsCancellationRequested )
            {
                _cancellationTokenSource.Cancel();
            }
        } );

        return FetchAsync( ( T )fetchData );
    }

    public CancellationToken CancellationToken => _cancellationTokenSource.Token;

    public void Dispose()
    {
        Dispose( true );
        System.GC.SuppressFinalize( this );
    }

    protected virtual void Dispose( bool disposing )
    {
        if( disposing )
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }
    }
}
