/*
 * Exception subtype of CloudProviderException that passes its message and inner exception straight
 * to the base constructor.
 */
namespace TorneTor.CloudFileSystem;

public class SyncRootRegistrationRejectedException(string message, Exception innerException) : CloudProviderException(message, innerException)
{

}
