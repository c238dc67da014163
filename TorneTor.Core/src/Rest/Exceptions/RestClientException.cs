using System;
using System.Net;

namespace TorneTor.Rest.Exceptions
{
    /// <summary>
    /// A request to the server that failed: no answer (see NotConnectedException), an aborted or
    /// cancelled request, or an error status. The subclasses name the statuses callers tell apart;
    /// any other error status is a RestClientException itself.
    /// </summary>
    [Serializable]
    public class RestClientException : Exception
    {
        /// <summary>
        /// 0 when the server gave no answer.
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The server's JSON error body; null when the body was not JSON (e.g. the account errors).
        /// </summary>
        public ErrorResponse ErrorResponse { get; }

        /// <summary>
        /// The body of the error answer as sent, e.g. to read the link-settings violations of a 400.
        /// </summary>
        public string Content { get; internal set; }

        public RestClientException(string message) : base(message)
        {
        }

        public RestClientException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public RestClientException(string message, Exception innerException, ErrorResponse errorResponse) : base(message, innerException)
        {
            ErrorResponse = errorResponse;
        }

        public RestClientException(string message, HttpStatusCode statusCode, ErrorResponse errorResponse) : base(message)
        {
            StatusCode = statusCode;
            ErrorResponse = errorResponse;
        }
    }

    /// <summary>
    /// The server's error body: {"code": N, "error": "kebab-id", "message": "..."}.
    /// </summary>
    [Serializable]
    public class ErrorResponse
    {
        public int Code { get; set; }

        public string Error { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// The server could not be reached.
    /// </summary>
    [Serializable]
    public class NotConnectedException : RestClientException
    {
        public NotConnectedException(string message) : base(message)
        {
        }

        public NotConnectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// 204 where content was expected (a preview that is not made yet).
    /// </summary>
    [Serializable]
    public class NoContentException(string message) : RestClientException(message, HttpStatusCode.NoContent, null);

    /// <summary>
    /// 400.
    /// </summary>
    [Serializable]
    public class BadRequestException(string message, ErrorResponse errorResponse)
        : RestClientException(message, HttpStatusCode.BadRequest, errorResponse);

    /// <summary>
    /// 400 "invalid-name" on a folder.
    /// </summary>
    [Serializable]
    public class InvalidFolderNameException(string message, ErrorResponse errorResponse) : BadRequestException(message, errorResponse);

    /// <summary>
    /// 400 "name-unchanged": a rename to the name the item already has.
    /// </summary>
    [Serializable]
    public class NameUnchangedException(string message, ErrorResponse errorResponse) : BadRequestException(message, errorResponse);

    /// <summary>
    /// 401: the token is unknown or expired and could not be refreshed, or the user is deleted.
    /// </summary>
    [Serializable]
    public class UnauthorizedException(string message) : RestClientException(message, HttpStatusCode.Unauthorized, null);

    /// <summary>
    /// 403: the right is too low, a setting forbids it, the user is a guest or blocked, the tenant
    /// has expired, or the document is protected (ErrorResponse.Code 323).
    /// </summary>
    [Serializable]
    public class ForbiddenException : RestClientException
    {
        public ForbiddenException(string message, ErrorResponse errorResponse) : base(message, HttpStatusCode.Forbidden, errorResponse)
        {
        }

        public ForbiddenException(string message, Exception innerException, ErrorResponse errorResponse) : base(message, innerException, errorResponse)
        {
        }
    }

    /// <summary>
    /// 404: missing, trashed or not visible to the user.
    /// </summary>
    [Serializable]
    public class NotFoundException(string message, ErrorResponse errorResponse)
        : RestClientException(message, HttpStatusCode.NotFound, errorResponse);

    /// <summary>
    /// 404 "folder-parent-not-found": the folder whose children were asked for is gone.
    /// </summary>
    [Serializable]
    public class FolderParentNotFoundException(string message, ErrorResponse errorResponse) : NotFoundException(message, errorResponse);

    /// <summary>
    /// 406 (no preview for this kind of document).
    /// </summary>
    [Serializable]
    public class NotAcceptableException(string message, ErrorResponse errorResponse)
        : RestClientException(message, HttpStatusCode.NotAcceptable, errorResponse);

    /// <summary>
    /// 407: the proxy wants credentials.
    /// </summary>
    [Serializable]
    public class ProxyAuthenticationException(string message) : RestClientException(message, HttpStatusCode.ProxyAuthenticationRequired, null);

    /// <summary>
    /// 409 "collection-already-exists": collection names are unique per tenant.
    /// </summary>
    [Serializable]
    public class CollectionAlreadyExistsException(string message, ErrorResponse errorResponse)
        : RestClientException(message, HttpStatusCode.Conflict, errorResponse);

    /// <summary>
    /// 409 "folder-already-exists": a sibling folder has the name.
    /// </summary>
    [Serializable]
    public class FolderAlreadyExistsException(string message, ErrorResponse errorResponse)
        : RestClientException(message, HttpStatusCode.Conflict, errorResponse);
}
