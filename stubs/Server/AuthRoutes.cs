// Stand-in for the document server (not available): the OAuth sign-in. A plain login page that
// redirects with a code (the user for an e-mail is created on first sign-in), the token endpoint
// (authorization_code, refresh_token, token_exchange to another user of the same sign-in), and the
// bearer-token check with the backend's account error bodies.
using System.Net;
using System.Text;
using System.Text.Json;

namespace TorneTor.Server;

public static class AuthRoutes
{
    private static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly string[] PublicPaths = { "/login", "/token", "/health", "/update/", "/reports", "/public/", "/_test/" };

    public static async Task AuthenticateAsync(HttpContext c, RequestDelegate next, Store s)
    {
        string path = c.Request.Path.Value ?? "/";
        User? user;
        if (path.StartsWith("/_test/as/"))
        {
            // /_test/as/{userId}/any/api/route: the route as that user, without a token.
            string rest = path["/_test/as/".Length..];
            int slash = rest.IndexOf('/');
            if (slash < 0) throw ApiError.Bad("Use /_test/as/{userId}/{route}.");
            c.Request.Path = rest[slash..];
            lock (s.Gate) user = s.Users.GetValueOrDefault(rest[..slash]) ?? throw ApiError.NotFound("user", rest[..slash]);
        }
        else if (PublicPaths.Any(p => path == p.TrimEnd('/') || path.StartsWith(p)))
        {
            await next(c);
            return;
        }
        else
        {
            string auth = c.Request.Headers.Authorization.ToString();
            string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
            lock (s.Gate)
                user = s.AccessTokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? s.Users.GetValueOrDefault(t.UserId) : null;
            if (user == null) throw ApiError.Plain(401, "Unknown or expired token");
        }
        lock (s.Gate)
        {
            if (user.Status == "deleted") throw ApiError.Plain(401, "Unknown or expired token");
            if (user.Status == "blocked") throw ApiError.Plain(403, "Access is blocked");
            if (s.Tenants[user.TenantId].Expired) throw ApiError.Plain(403, "Tenant has expired");
            if (s.ThrottleCount > 0)
            {
                s.ThrottleCount--;
                throw new ApiError(429, 429, "too-many-requests", "Too many requests.") { Extra = new() { ["retry-after"] = s.RetryAfterSeconds } };
            }
        }
        c.Items["user"] = user;
        await next(c);
    }

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/login", (HttpContext c) =>
        {
            string? redirect = c.Q("redirect_uri"), email = c.Q("email");
            if (c.Q("client_id") != s.Options.ClientId) throw ApiError.Bad("Unknown client_id.");
            if (redirect == null || c.Q("response_type") != "code") throw ApiError.Bad("redirect_uri and response_type=code are required.");
            if (c.QBool("deny"))
                return Results.Redirect(WithQuery(redirect, "error=access_denied&error_description=" + Uri.EscapeDataString("The user did not grant access.")));
            if (email == null) return Results.Content(LoginPage(c), "text/html");
            lock (s.Gate)
            {
                var user = s.Login(email).FirstOrDefault() ?? s.AddUser(email);
                string code = Store.NewId();
                s.Codes[code] = (user.Id, redirect, DateTime.UtcNow.AddMinutes(5));
                return Results.Redirect(WithQuery(redirect, "code=" + code));
            }
        });

        app.MapPost("/token", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) return OAuthError(400, "invalid_request", "Form parameters are required.");
            var form = await c.Request.ReadFormAsync();
            var (id, secret) = ClientCredentials(c, form);
            if (id != s.Options.ClientId || secret != s.Options.ClientSecret) return OAuthError(401, "invalid_client", "Client authentication failed.");
            var now = DateTime.UtcNow;
            lock (s.Gate)
            {
                string? userId = null;
                switch (form.F("grant_type"))
                {
                    case "authorization_code":
                        if (form.F("code") is { } code && s.Codes.Remove(code, out var grant) && grant.Expires > now && grant.RedirectUri == form.F("redirect_uri"))
                            userId = grant.UserId;
                        break;
                    case "refresh_token":
                        if (form.F("refresh_token") is { } refresh && s.RefreshTokens.Remove(refresh, out var owner))
                            userId = owner;
                        break;
                    case "token_exchange":
                        if (form.F("subject_token") is { } subject && s.AccessTokens.TryGetValue(subject, out var held) && held.Expires > now
                            && form.F("user_id") is { } target && s.Users.TryGetValue(target, out var to)
                            && to.Email.Equals(s.Users[held.UserId].Email, StringComparison.OrdinalIgnoreCase))
                            userId = to.Id;
                        break;
                    default:
                        return OAuthError(400, "unsupported_grant_type", "grant_type must be authorization_code, refresh_token or token_exchange.");
                }
                if (userId == null || s.Users[userId].Status == "deleted") return OAuthError(400, "invalid_grant", "The grant is unknown, used or expired.");
                return TokenResult(s, userId);
            }
        });
    }

    public static IResult TokenResult(Store s, string userId)
    {
        var (access, refresh) = s.IssueTokens(userId);
        return Results.Json(new { AccessToken = access, RefreshToken = refresh, TokenType = "Bearer", ExpiresIn = (long)s.Options.TokenLifetime.TotalSeconds }, Snake);
    }

    private static IResult OAuthError(int status, string error, string description) =>
        Results.Json(new { Error = error, ErrorDescription = description }, Snake, statusCode: status);

    private static (string? Id, string? Secret) ClientCredentials(HttpContext c, IFormCollection form)
    {
        string auth = c.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':', 2);
            return (WebUtility.UrlDecode(pair[0]), pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : null);
        }
        return (form.F("client_id"), form.F("client_secret"));
    }

    private static string WithQuery(string uri, string query) => uri + (uri.Contains('?') ? "&" : "?") + query;

    private static string LoginPage(HttpContext c)
    {
        string Hidden(string name) => $"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(c.Q(name))}\">";
        return "<!DOCTYPE html><html><head><title>Sign in</title></head><body><h1>Sign in</h1><form method=\"get\" action=\"/login\">"
            + Hidden("client_id") + Hidden("redirect_uri") + Hidden("response_type")
            + "<label>E-mail <input type=\"email\" name=\"email\" required autofocus></label> <button type=\"submit\">Sign in</button> "
            + "<button type=\"submit\" name=\"deny\" value=\"true\" formnovalidate>Decline</button></form></body></html>";
    }
}
