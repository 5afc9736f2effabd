// Stand-in for the OpenID Connect provider (sign-in service) that web_core signs in against
// (AuthenticationServiceExtensions, OpenIdConnectController, AuthenticationClient). It is no real
// identity server: there is no login form and no user store. The authorize endpoint at once issues a
// code for the one user named in the "Provider" settings. Codes, refresh tokens and the RSA signing key
// live in memory and are lost when the process stops.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace StandInServer
{
    /// <summary>
    /// The "Provider" section of appsettings.json.
    /// </summary>
    public sealed class ProviderSettings
    {
        /// <summary>Issuer URL; empty means the scheme, host and path base of each request.</summary>
        public string Issuer { get; set; } = "";

        public string ClientId { get; set; } = "web_core";

        public string ClientSecret { get; set; } = "stand-in-secret";

        /// <summary>The login name, issued as "preferred_username".</summary>
        public string UserName { get; set; } = "testuser";

        /// <summary>The "sub" claim; empty means UserName.</summary>
        public string Subject { get; set; } = "";

        /// <summary>The "name" claim; empty means UserName.</summary>
        public string DisplayName { get; set; } = "Test User";

        /// <summary>Optional "server" claim of the access token and userinfo.</summary>
        public string Server { get; set; } = "";

        /// <summary>Optional "database" claim of the access token and userinfo.</summary>
        public string Database { get; set; } = "";

        /// <summary>Optional "datasourcetype" claim of the access token and userinfo (e.g. "PostgresSql").</summary>
        public string DataSourceType { get; set; } = "";

        public int AccessTokenLifetimeSeconds { get; set; } = 3600;

        public int RefreshTokenLifetimeSeconds { get; set; } = 86400;

        /// <summary>When set, the authorize endpoint requires code_challenge with method S256.</summary>
        public bool RequirePkce { get; set; } = true;

        /// <summary>Allowed redirect_uri and post_logout_redirect_uri values; empty allows any loopback http(s) URI.</summary>
        public string[] RedirectUris { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// The provider's endpoints and in-memory state.
    /// </summary>
    public sealed class OidcProvider
    {
        public const string DISCOVERY_PATH = "/.well-known/openid-configuration";
        public const string JWKS_PATH = "/connect/jwks";
        public const string AUTHORIZE_PATH = "/connect/authorize";
        public const string TOKEN_PATH = "/connect/token";
        public const string USERINFO_PATH = "/connect/userinfo";
        public const string END_SESSION_PATH = "/connect/endsession";

        private static readonly TimeSpan m_codeLifetime = TimeSpan.FromMinutes(2);

        private sealed record AuthorizationCode(string ClientId, string RedirectUri, string Scope, string Nonce, string CodeChallenge, DateTime Expires);

        private sealed record RefreshGrant(string ClientId, string Scope, DateTime Expires);

        private readonly ProviderSettings m_settings;
        private readonly RSA m_rsa;
        private readonly RsaSecurityKey m_key;
        private readonly SigningCredentials m_signingCredentials;
        private readonly JsonWebTokenHandler m_tokenHandler = new JsonWebTokenHandler();
        private readonly ConcurrentDictionary<string, AuthorizationCode> m_codes = new ConcurrentDictionary<string, AuthorizationCode>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, RefreshGrant> m_refreshTokens = new ConcurrentDictionary<string, RefreshGrant>(StringComparer.Ordinal);

        public OidcProvider(ProviderSettings settings)
        {
            m_settings = settings;
            // A fresh key pair at every start; clients fetch it again through the JWKS endpoint.
            m_rsa = RSA.Create(2048);
            m_key = new RsaSecurityKey(m_rsa) { KeyId = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(8)) };
            m_signingCredentials = new SigningCredentials(m_key, SecurityAlgorithms.RsaSha256);
        }

        /// <summary>
        /// The path of a configured issuer ("/realm"), or null when it has none.
        /// </summary>
        public string IssuerPathBase
        {
            get
            {
                if (Uri.TryCreate(m_settings.Issuer, UriKind.Absolute, out var uri))
                {
                    var path = uri.AbsolutePath.TrimEnd('/');
                    return path.Length > 0 ? path : null;
                }
                return null;
            }
        }

        public void MapEndpoints(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet(DISCOVERY_PATH, Discovery);
            endpoints.MapGet(JWKS_PATH, Jwks);
            // Typed as Func so the returned IResult is written (a bare method group would bind as RequestDelegate).
            endpoints.MapMethods(AUTHORIZE_PATH, new[] { "GET", "POST" }, (Func<HttpContext, Task<IResult>>)Authorize);
            endpoints.MapPost(TOKEN_PATH, (Func<HttpContext, Task<IResult>>)Token);
            endpoints.MapMethods(USERINFO_PATH, new[] { "GET", "POST" }, (Func<HttpContext, Task<IResult>>)UserInfo);
            endpoints.MapMethods(END_SESSION_PATH, new[] { "GET", "POST" }, (Func<HttpContext, Task<IResult>>)EndSession);
        }

        #region Endpoints

        private IResult Discovery(HttpRequest request)
        {
            var issuer = GetIssuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + AUTHORIZE_PATH,
                ["token_endpoint"] = issuer + TOKEN_PATH,
                ["userinfo_endpoint"] = issuer + USERINFO_PATH,
                ["end_session_endpoint"] = issuer + END_SESSION_PATH,
                ["jwks_uri"] = issuer + JWKS_PATH,
                ["response_types_supported"] = new[] { "code" },
                // The code always comes back in the query of a redirect; the ASP.NET Core handler
                // accepts that even when it asked for form_post.
                ["response_modes_supported"] = new[] { "query" },
                ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_basic", "client_secret_post" },
                ["scopes_supported"] = new[] { "openid", "profile", "offline_access" },
                ["claims_supported"] = new[] { "sub", "name", "preferred_username", "server", "database", "datasourcetype" }
            });
        }

        private IResult Jwks()
        {
            var parameters = m_rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new
                    {
                        kty = "RSA",
                        use = "sig",
                        alg = SecurityAlgorithms.RsaSha256,
                        kid = m_key.KeyId,
                        n = Base64UrlEncoder.Encode(parameters.Modulus),
                        e = Base64UrlEncoder.Encode(parameters.Exponent)
                    }
                }
            });
        }

        /// <summary>
        /// Issues a code for the configured user at once and redirects back with code and state.
        /// A wrong client_id or redirect_uri gets a 400 page instead of a redirect.
        /// </summary>
        private async Task<IResult> Authorize(HttpContext context)
        {
            // Only the parameters read below are used. Others that OpenID Connect defines for this
            // request, such as prompt, max_age and login_hint, are ignored, so even prompt=none
            // gets a code instead of a login_required error.
            var p = await ReadParametersAsync(context.Request);
            var clientId = Param(p, "client_id");
            var redirectUri = Param(p, "redirect_uri");
            if (clientId != m_settings.ClientId)
            {
                return Results.BadRequest(Error("invalid_client", "Unknown client_id."));
            }
            if (!IsAllowedRedirect(redirectUri))
            {
                return Results.BadRequest(Error("invalid_request", "redirect_uri is missing or not allowed."));
            }

            var state = Param(p, "state");
            if (Param(p, "response_type") != "code")
            {
                return RedirectWithError(redirectUri, "unsupported_response_type", "Only response_type=code is supported.", state);
            }
            var scope = Param(p, "scope") ?? "";
            if (!scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("openid"))
            {
                return RedirectWithError(redirectUri, "invalid_scope", "The scope must include openid.", state);
            }
            var codeChallenge = Param(p, "code_challenge");
            if (string.IsNullOrEmpty(codeChallenge))
            {
                if (m_settings.RequirePkce)
                {
                    return RedirectWithError(redirectUri, "invalid_request", "code_challenge is required.", state);
                }
            }
            else if (Param(p, "code_challenge_method") != "S256")
            {
                return RedirectWithError(redirectUri, "invalid_request", "Only code_challenge_method=S256 is supported.", state);
            }

            var code = NewHandle();
            m_codes[code] = new AuthorizationCode(clientId, redirectUri, scope, Param(p, "nonce"), codeChallenge, DateTime.UtcNow.Add(m_codeLifetime));
            var query = new Dictionary<string, string> { ["code"] = code };
            if (state != null)
            {
                query["state"] = state;
            }
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, query));
        }

        /// <summary>
        /// grant_type authorization_code (with the PKCE verifier) or refresh_token. The client
        /// authenticates with HTTP Basic or with client_id and client_secret in the form.
        /// </summary>
        private async Task<IResult> Token(HttpContext context)
        {
            var request = context.Request;
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.Pragma = "no-cache";
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(Error("invalid_request", "The request must be application/x-www-form-urlencoded."));
            }
            var form = await request.ReadFormAsync();
            var (clientId, clientSecret, usedBasic) = ReadClientCredentials(request, form);
            if (clientId != m_settings.ClientId || !FixedTimeEquals(clientSecret, m_settings.ClientSecret))
            {
                if (usedBasic)
                {
                    context.Response.Headers.WWWAuthenticate = "Basic realm=\"stand-in\"";
                }
                return Results.Json(Error("invalid_client", "Client authentication failed."), statusCode: StatusCodes.Status401Unauthorized);
            }

            var now = DateTime.UtcNow;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                {
                    var code = form["code"].ToString();
                    // TryRemove takes the code out before the redirect_uri and PKCE checks run. A
                    // failed exchange therefore uses the code up, and a second attempt gets
                    // invalid_grant. Unlike RFC 6749's advice for a reused code, tokens already
                    // issued from it are not revoked.
                    if (string.IsNullOrEmpty(code) || !m_codes.TryRemove(code, out var grant) || grant.Expires < now || grant.ClientId != clientId)
                    {
                        return Results.BadRequest(Error("invalid_grant", "The code is unknown, used or expired."));
                    }
                    if (form["redirect_uri"].ToString() != grant.RedirectUri)
                    {
                        return Results.BadRequest(Error("invalid_grant", "redirect_uri does not match the authorization request."));
                    }
                    if (!string.IsNullOrEmpty(grant.CodeChallenge))
                    {
                        var verifier = form["code_verifier"].ToString();
                        if (string.IsNullOrEmpty(verifier) || !FixedTimeEquals(S256(verifier), grant.CodeChallenge))
                        {
                            return Results.BadRequest(Error("invalid_grant", "PKCE verification failed."));
                        }
                    }
                    return Results.Json(IssueTokens(GetIssuer(request), grant.Scope, grant.Nonce, now));
                }
                case "refresh_token":
                {
                    var refreshToken = form["refresh_token"].ToString();
                    if (string.IsNullOrEmpty(refreshToken) || !m_refreshTokens.TryGetValue(refreshToken, out var grant) || grant.Expires < now || grant.ClientId != clientId)
                    {
                        return Results.BadRequest(Error("invalid_grant", "The refresh token is unknown or expired."));
                    }
                    // A new refresh token is issued each time; the old one stays valid until it
                    // expires, so two refreshes racing each other both succeed.
                    return Results.Json(IssueTokens(GetIssuer(request), grant.Scope, null, now));
                }
                default:
                    return Results.BadRequest(Error("unsupported_grant_type", "Only authorization_code and refresh_token are supported."));
            }
        }

        /// <summary>
        /// The user's claims, for a valid access token issued by this process.
        /// </summary>
        private async Task<IResult> UserInfo(HttpContext context)
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            string token = null;
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token = authorization.Substring("Bearer ".Length).Trim();
            }
            if (!string.IsNullOrEmpty(token))
            {
                // Validation checks only the signature, issuer, audience and lifetime. Because no
                // token store exists, nothing can be revoked, and a token stays valid until it
                // expires or the process restarts with a new key.
                var result = await m_tokenHandler.ValidateTokenAsync(token, new TokenValidationParameters
                {
                    ValidIssuer = GetIssuer(context.Request),
                    ValidAudience = m_settings.ClientId,
                    IssuerSigningKey = m_key,
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.Zero
                });
                if (result.IsValid)
                {
                    return Results.Json(UserClaims(true));
                }
            }
            context.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        }

        /// <summary>
        /// Nothing is kept per browser, so signing out only sends the browser back with its state.
        /// </summary>
        private async Task<IResult> EndSession(HttpContext context)
        {
            var p = await ReadParametersAsync(context.Request);
            var postLogoutRedirectUri = Param(p, "post_logout_redirect_uri");
            // OpenID Connect RP-Initiated Logout also defines id_token_hint and client_id, but
            // this endpoint reads neither. A missing or disallowed post_logout_redirect_uri gets
            // the plain text page rather than an error.
            if (!string.IsNullOrEmpty(postLogoutRedirectUri) && IsAllowedRedirect(postLogoutRedirectUri))
            {
                var state = Param(p, "state");
                return Results.Redirect(state == null ? postLogoutRedirectUri : QueryHelpers.AddQueryString(postLogoutRedirectUri, "state", state));
            }
            return Results.Text("Signed out of the OpenID Connect stand-in.");
        }

        #endregion

        #region Tokens

        /// <summary>
        /// The configured user's claims. The access token and userinfo also carry the optional
        /// database claims that OpenIdConnectController.TokenAuth reads.
        /// </summary>
        private Dictionary<string, object> UserClaims(bool withDatabase)
        {
            // The scope the client asked for is never consulted. Both the ID token and userinfo
            // carry name and preferred_username even without the profile scope, which OpenID
            // Connect ties to those claims.
            var claims = new Dictionary<string, object>
            {
                ["sub"] = string.IsNullOrEmpty(m_settings.Subject) ? m_settings.UserName : m_settings.Subject,
                ["name"] = string.IsNullOrEmpty(m_settings.DisplayName) ? m_settings.UserName : m_settings.DisplayName,
                ["preferred_username"] = m_settings.UserName
            };
            if (withDatabase)
            {
                AddIfSet(claims, "server", m_settings.Server);
                AddIfSet(claims, "database", m_settings.Database);
                AddIfSet(claims, "datasourcetype", m_settings.DataSourceType);
            }
            return claims;
        }

        private Dictionary<string, object> IssueTokens(string issuer, string scope, string nonce, DateTime now)
        {
            var expires = now.AddSeconds(m_settings.AccessTokenLifetimeSeconds);

            var accessClaims = UserClaims(true);
            accessClaims["client_id"] = m_settings.ClientId;
            accessClaims["scope"] = scope;
            accessClaims["jti"] = NewHandle();
            var accessToken = CreateJwt(issuer, accessClaims, now, expires);

            var idClaims = UserClaims(false);
            idClaims["auth_time"] = new DateTimeOffset(now).ToUnixTimeSeconds();
            idClaims["at_hash"] = AtHash(accessToken);
            if (!string.IsNullOrEmpty(nonce))
            {
                idClaims["nonce"] = nonce;
            }
            var idToken = CreateJwt(issuer, idClaims, now, expires);

            var refreshToken = NewHandle();
            // A refresh token is issued for every grant, whether or not the scope includes
            // offline_access, and it lasts only as long as this process.
            m_refreshTokens[refreshToken] = new RefreshGrant(m_settings.ClientId, scope, now.AddSeconds(m_settings.RefreshTokenLifetimeSeconds));

            return new Dictionary<string, object>
            {
                ["access_token"] = accessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = m_settings.AccessTokenLifetimeSeconds,
                ["refresh_token"] = refreshToken,
                ["id_token"] = idToken,
                ["scope"] = scope
            };
        }

        /// <summary>
        /// An RS256 JWT with iss, aud (the client id), iat, nbf and exp besides the given claims.
        /// </summary>
        private string CreateJwt(string issuer, Dictionary<string, object> claims, DateTime now, DateTime expires)
        {
            return m_tokenHandler.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Audience = m_settings.ClientId,
                IssuedAt = now,
                NotBefore = now,
                Expires = expires,
                Claims = claims,
                SigningCredentials = m_signingCredentials
            });
        }

        /// <summary>
        /// Left half of the SHA-256 of the access token, base64url (OpenID Connect Core 3.1.3.6).
        /// </summary>
        private static string AtHash(string accessToken)
        {
            var hash = SHA256.HashData(Encoding.ASCII.GetBytes(accessToken));
            return Base64UrlEncoder.Encode(hash, 0, hash.Length / 2);
        }

        private static string S256(string verifier)
        {
            return Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        }

        #endregion

        #region Helpers

        private string GetIssuer(HttpRequest request)
        {
            if (!string.IsNullOrEmpty(m_settings.Issuer))
            {
                return m_settings.Issuer.TrimEnd('/');
            }
            return $"{request.Scheme}://{request.Host}{request.PathBase}";
        }

        private bool IsAllowedRedirect(string uri)
        {
            if (string.IsNullOrEmpty(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) || !string.IsNullOrEmpty(parsed.Fragment))
            {
                return false;
            }
            if (m_settings.RedirectUris != null && m_settings.RedirectUris.Length > 0)
            {
                return m_settings.RedirectUris.Contains(uri, StringComparer.Ordinal);
            }
            return parsed.IsLoopback;
        }

        private static async Task<IEnumerable<KeyValuePair<string, StringValues>>> ReadParametersAsync(HttpRequest request)
        {
            if (HttpMethods.IsPost(request.Method) && request.HasFormContentType)
            {
                return await request.ReadFormAsync();
            }
            return request.Query;
        }

        private static string Param(IEnumerable<KeyValuePair<string, StringValues>> parameters, string name)
        {
            foreach (var pair in parameters)
            {
                if (pair.Key == name)
                {
                    var value = pair.Value.ToString();
                    return string.IsNullOrEmpty(value) ? null : value;
                }
            }
            return null;
        }

        /// <summary>
        /// HTTP Basic (values form-url-encoded, RFC 6749 2.3.1) wins over client_id/client_secret in the form.
        /// </summary>
        private static (string ClientId, string ClientSecret, bool UsedBasic) ReadClientCredentials(HttpRequest request, IFormCollection form)
        {
            var authorization = request.Headers.Authorization.ToString();
            if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length).Trim()));
                    var colon = decoded.IndexOf(':');
                    if (colon >= 0)
                    {
                        return (FormDecode(decoded.Substring(0, colon)), FormDecode(decoded.Substring(colon + 1)), true);
                    }
                }
                catch (FormatException)
                {
                }
                return (null, null, true);
            }
            return (form["client_id"].ToString(), form["client_secret"].ToString(), false);
        }

        private static string FormDecode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
        }

        private static string NewHandle()
        {
            return Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        }

        private static void AddIfSet(Dictionary<string, object> claims, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                claims[name] = value;
            }
        }

        private static object Error(string error, string description)
        {
            return new Dictionary<string, string> { ["error"] = error, ["error_description"] = description };
        }

        private static IResult RedirectWithError(string redirectUri, string error, string description, string state)
        {
            var query = new Dictionary<string, string> { ["error"] = error, ["error_description"] = description };
            if (state != null)
            {
                query["state"] = state;
            }
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, query));
        }

        #endregion
    }
}
