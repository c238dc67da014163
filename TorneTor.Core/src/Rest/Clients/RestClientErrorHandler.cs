/*
 * Reacts to failed REST responses by updating local user state, and refreshes OAuth tokens.
 * ValidateResponseAsync matches the response body against fixed backend messages in order:
 * blocked, expired token, expired tenant, then a guest-role 403, and only the first match is
 * handled. Each handler finds the user by looking up stored OAuth data with the bearer token taken
 * from the request's Authorization parameter. It then sets that user's status or role inside one
 * database executor call. When no stored data matches the token, nothing changes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;
using RestSharp;
using Ninject;

namespace TorneTor.Rest.Clients;

public class RestClientErrorHandler : IRestClientErrorHandler
{
    private const string BEARER = "Bearer ";
    private const string AUTHORIZATION = "Authorization";
    private const string UNKNOWN_OR_EXPIRED_TOKEN = "Unknown or expired token";
    private const string TENANT_HAS_EXPIRED = "Tenant has expired";
    private const string ACCESS_BLOCKED = "Access is blocked";
    private const string GUEST_USER_ERROR_MESSAGE = "Caller {0} with role guest is not allowed to execute the desired action.";
    private const string CODE_200 = "\"code\":200";
    private readonly OAuthResource _oAuthResource;
    private readonly IOAuthRestClient _oAuthRestClient;
    private readonly IDbExecutor _dbExecutor;

    [Inject]
    public RestClientErrorHandler(OAuthResource oAuthResource, IOAuthRestClient oAuthRestClient, IDbExecutor dbExecutor)
    {
        _oAuthResource = oAuthResource;
        _oAuthRestClient = oAuthRestClient;
        _dbExecutor = dbExecutor;
    }

    /// <summary>
    /// Asks the OAuth client for new tokens; any status other than 200 yields null rather than an
    /// exception, so callers must test the result.
    /// </summary>
    public async Task<OAuthInfo> RefreshTokenAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
    {
        RestResponse<OAuthInfo> response = await _oAuthRestClient.RefreshTokenAsync(oAuthInfo, cToken);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            return null!;
        }
        OAuthInfo newOAuthInfo = response.Data!;
        // The refreshed info gets the old UserId before validation and storage, so the update is
        // written for the same user.
        newOAuthInfo.UserId = oAuthInfo.UserId;
        Validator.ValidateOAuthInfo(newOAuthInfo);
        await _dbExecutor.ExecuteAsync<IOAuthPersistence>((p, token) => p.UpdateOAuthDataAsync(newOAuthInfo, token), cToken);
        return newOAuthInfo;
    }

    public async Task ValidateResponseAsync(RestResponse result, CancellationToken cToken)
    {
        // The first three checks use exact string equality on the body, so a message with extra
        // text or whitespace matches none of them. Both the expired-token and expired-tenant cases
        // mark the user deleted.
        if (IsUserBlocked(result))
        {
            await HandleUserBlockedAsync(result.Request!, cToken);
        }
        else if (IsExpiredToken(result))
        {
            await HandleUserDeletedAsync(result.Request!, cToken);
        }
        else if (IsTenantExpired(result))
        {
            await HandleUserDeletedAsync(result.Request!, cToken);
        }
        else if (await IsGuestUserErrorAsync(result, cToken))
        {
            await HandleGuestUserAsync(result.Request!, cToken);
        }
    }

    private static bool IsUserBlocked(RestResponse result)
    {
        return result.Content == ACCESS_BLOCKED;
    }

    private static bool IsExpiredToken(RestResponse result)
    {
        return result.Content == UNKNOWN_OR_EXPIRED_TOKEN;
    }

    private static bool IsTenantExpired(RestResponse result)
    {
        return result.Content == TENANT_HAS_EXPIRED;
    }

    private async Task<bool> IsGuestUserErrorAsync(RestResponse result, CancellationToken cToken)
    {
        // A guest error needs all three: status 403, a body containing "\"code\":200", and the
        // guest message naming the stored user. The database lookup only runs once the cheaper
        // checks pass.
        if (result.StatusCode == HttpStatusCode.Forbidden)
        {
            bool isGuestError = IsCode200(result);
            if (isGuestError)
            {
                isGuestError = await IsGuestRoleErrorMessageAsync(result, cToken);
            }

            return isGuestError;
        }

        return false;
    }

    private static bool IsCode200(RestResponse result)
    {
        return result.Content!.Contains(CODE_200);
    }

    private async Task<bool> IsGuestRoleErrorMessageAsync(RestResponse result, CancellationToken cToken)
    {
        OAuthInfo oAuthInfo = await _dbExecutor.InvokeAsync<IOAuthPersistence, OAuthInfo>(
            (p, token) =>
            {
                return _oAuthResource.LoadOAuthDataByAccessTokenAsync(p, GetAccessTokenFromRequest(result.Request!),
                    token);
            }, cToken);
        // Example: for user id u42 the body must contain "Caller u42 with role guest is not
        // allowed to execute the desired action." A missing OAuth record yields false.
        return oAuthInfo != null && result.Content!.Contains(string.Format(GUEST_USER_ERROR_MESSAGE, oAuthInfo.UserId));
    }

    private static string GetAccessTokenFromRequest(RestRequest request)
    {
        // First throws InvalidOperationException when the request has no Authorization parameter,
        // so every handled request must carry one.
        Parameter accessTokenParameter = request.Parameters.First(parameter => parameter.Name == AUTHORIZATION);
        return ExtractAccessToken(accessTokenParameter);
    }

    private static string ExtractAccessToken(Parameter parameter)
    {
        // Strips the "Bearer " prefix wherever it occurs, so "Bearer abc123" yields "abc123".
        return parameter.Value!.ToString()!.Replace(BEARER, string.Empty);
    }

    private Task HandleUserDeletedAsync(RestRequest request, CancellationToken cToken)
    {
        return _dbExecutor.ExecuteAsync<IOAuthPersistence, IUserPersistence>(async (authP, userP, token) =>
        {
            OAuthInfo oAuthInfo = await _oAuthResource.LoadOAuthDataByAccessTokenAsync(authP,
                GetAccessTokenFromRequest(request), token);
            if (oAuthInfo != null)
            {
                await userP.SetStatusAsync(oAuthInfo.UserId, "deleted", token);
            }
        }, cToken);
    }

    private Task HandleUserBlockedAsync(RestRequest request, CancellationToken cToken)
    {
        return _dbExecutor.ExecuteAsync<IOAuthPersistence, IUserPersistence>(async (authP, userP, token) =>
        {
            OAuthInfo oAuthInfo = await _oAuthResource.LoadOAuthDataByAccessTokenAsync(authP,
                GetAccessTokenFromRequest(request), token);
            if (oAuthInfo != null)
            {
                await userP.SetStatusAsync(oAuthInfo.UserId, "blocked", token);
            }
        }, cToken);
    }

    /// <summary>
    /// Unlike the other two handlers, this one changes the user's role, not the status.
    /// </summary>
    private Task HandleGuestUserAsync(RestRequest request, CancellationToken cToken)
    {
        return _dbExecutor.ExecuteAsync<IOAuthPersistence, IUserPersistence>(async (authP, userP, token) =>
        {
            OAuthInfo oAuthInfo = await _oAuthResource.LoadOAuthDataByAccessTokenAsync(authP,
                GetAccessTokenFromRequest(request), token);
            if (oAuthInfo != null)
            {
                await userP.SetRoleAsync(oAuthInfo.UserId, "guest", token);
            }
        }, cToken);
    }
}
