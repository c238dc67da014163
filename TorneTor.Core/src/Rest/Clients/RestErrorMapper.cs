using System.Net;
using System.Text.Json;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using RestSharp;

namespace TorneTor.Rest.Clients;

/// <summary>
/// Turns a failed response into the exception callers catch: first by status, then by the "error"
/// id of the server's JSON error body.
/// </summary>
public static class RestErrorMapper
{
    private const string NAME_UNCHANGED = "name-unchanged";
    private const string FOLDER_PARENT_NOT_FOUND = "folder-parent-not-found";
    private const string COLLECTION_ALREADY_EXISTS = "collection-already-exists";
    private const string FOLDER_ALREADY_EXISTS = "folder-already-exists";
    private const string RETRY_AFTER = "Retry-After";

    private static readonly JsonSerializerOptions ErrorJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A RestClientException (or subclass), except TooManyRequestsException for 429.
    /// </summary>
    public static Exception ToException(RestResponse response)
    {
        string request = $"{response.Request?.Method.ToString().ToUpperInvariant()} {response.Request?.Resource}";

        // No answer at all: a lost connection, a timeout or a cancelled request. (RestSharp marks
        // error statuses as ResponseStatus.Error too, so the status code tells them apart.)
        if (response.StatusCode == 0)
        {
            string failure = $"Request '{request}' failed: {response.ErrorMessage}";
            return ExceptionUtils.IsConnectionError(response.ErrorException)
                ? new NotConnectedException(failure, response.ErrorException)
                : new RestClientException(failure, response.ErrorException);
        }

        ErrorResponse error = ReadErrorResponse(response.Content);
        string message = $"Request '{request}' answered {(int)response.StatusCode} {response.StatusCode}: {error?.Message ?? response.Content}";

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new TooManyRequestsException(message, GetRetryAfter(response));
        }

        RestClientException exception = response.StatusCode switch
        {
            HttpStatusCode.BadRequest when error?.Error == NAME_UNCHANGED => new NameUnchangedException(message, error),
            HttpStatusCode.BadRequest => new BadRequestException(message, error),
            HttpStatusCode.Unauthorized => new UnauthorizedException(message),
            HttpStatusCode.Forbidden => new ForbiddenException(message, error),
            HttpStatusCode.NotFound when error?.Error == FOLDER_PARENT_NOT_FOUND => new FolderParentNotFoundException(message, error),
            HttpStatusCode.NotFound => new NotFoundException(message, error),
            HttpStatusCode.NotAcceptable => new NotAcceptableException(message, error),
            HttpStatusCode.ProxyAuthenticationRequired => new ProxyAuthenticationException(message),
            HttpStatusCode.Conflict when error?.Error == COLLECTION_ALREADY_EXISTS => new CollectionAlreadyExistsException(message, error),
            HttpStatusCode.Conflict when error?.Error == FOLDER_ALREADY_EXISTS => new FolderAlreadyExistsException(message, error),
            _ => new RestClientException(message, response.StatusCode, error)
        };
        exception.Content = response.Content;
        return exception;
    }

    /// <summary>
    /// Null for a body that is not the JSON error object, e.g. the plain-text account errors.
    /// </summary>
    private static ErrorResponse ReadErrorResponse(string content)
    {
        if (string.IsNullOrEmpty(content) || !content.TrimStart().StartsWith('{'))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ErrorResponse>(content, ErrorJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static TimeSpan? GetRetryAfter(RestResponse response)
    {
        string value = response.Headers?.FirstOrDefault(h => string.Equals(h.Name, RETRY_AFTER, StringComparison.OrdinalIgnoreCase))?.Value?.ToString();
        return int.TryParse(value, out int seconds) ? TimeSpan.FromSeconds(seconds) : null;
    }
}
