/*
 * Holds the endpoint, client identity and user agent for the OAuth auth server and the REST
 * server, and builds login-page URIs for an authorization-code flow with an optional pre-filled
 * email.
 */
using System;
using System.Web;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;

namespace TorneTor.Rest.Clients
{
    public class OAuthClientConfiguration : IOAuthClientConfiguration, IRestClientConfiguration
    {
        /// <summary>
        /// Placeholders are filled in order: {0} base address, {1} client id, {2} redirect URI; the
        /// mail variant adds {3} email.
        /// </summary>
        private const string LOGIN_PAGE_URI_PATTERN = "{0}/login?client_id={1}&redirect_uri={2}&response_type=code";
        private const string LOGIN_PAGE_URI_WITH_MAIL_PATTERN = "{0}/login?client_id={1}&redirect_uri={2}&response_type=code&email={3}";

        public string BaseAddress => Config.Constants.AuthServerUri;

        public string ClientId => "YOUR_CLIENT_ID";
        public string ClientSecret => "YOUR_CLIENT_SECRET";
        public string RedirectUri => "https://auth.service.example/oauth/";

        public string UserAgent => UserAgentUtils.GetUserAgentString();

        /// <summary>
        /// Only the client id and redirect URI are URL-encoded; BaseAddress goes in as-is, so it
        /// must be a valid absolute URI for the Uri constructor.
        /// </summary>
        public Uri LoginPageUri => new Uri(string.Format(LOGIN_PAGE_URI_PATTERN, BaseAddress, HttpUtility.UrlEncode(ClientId), HttpUtility.UrlEncode(RedirectUri)));

        public Uri GetLoginPageUriWithMail(string email)
        {
            // The email is encoded too, so characters such as '@' or '+' cannot break the query
            // string.
            return new Uri(string.Format(LOGIN_PAGE_URI_WITH_MAIL_PATTERN, BaseAddress, HttpUtility.UrlEncode(ClientId), HttpUtility.UrlEncode(RedirectUri), HttpUtility.UrlEncode(email)));
        }
    }

    public class RestClientConfiguration : IRestClientConfiguration
    {
        public string BaseAddress => Config.Constants.RestServerUri;
        public string UserAgent => UserAgentUtils.GetUserAgentString();
    }
}
