/*
 * Registers the OpenID Connect sign-in and the typed AuthenticationClient, and turns sign-in
 * failures into redirects to a local error page. AddAuthenticationService wires three of the
 * handler's events to the private callbacks. Each callback logs, redirects and calls
 * HandleResponse, so the handler does no further processing of the failure. BuildQueryString
 * forwards whatever fields were posted back, while BuildErrorUrl carries only an exception
 * message; both target ERROR_URL under the request's path base. PostRedirect instead writes an
 * auto-submitting HTML form that posts error fields to ERROR_URL.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Services;
using Allabex.Webservice.Client;
using Allabex.Webservice.Lib;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Serilog;

namespace web_core.Extensions
{
    public static class AuthenticationServiceExtensions
    {
        /// <summary>
        /// The handler listens on these paths, so they must match the redirect and post-logout URIs
        /// registered for this client at the identity provider.
        /// </summary>
        public const string SIGNIN_CALLBACK = "/signin-oidc";
        public const string SIGNOUT_CALLBACK = "/signout-oidc-callback";
        /// <summary>
        /// Relative, with no leading slash: callers prepend the path base and a slash, so with an
        /// empty path base the target is /OpenIdConnect/Error.
        /// </summary>
        public const string ERROR_URL = "OpenIdConnect/Error";

        public static void AddAuthenticationService(this IServiceCollection services, OpenIdConnectOptions openIdConnectOptionsConfig)
        {
            // OpenID Connect is set up only when options exist, the platform user name is
            // configured and an authority is given. Otherwise only the bare typed client is
            // registered, and no authentication scheme is added here.
            if (openIdConnectOptionsConfig != null && !string.IsNullOrEmpty(CustomSettings<SystemSettings, PlatformConfigSection>.Config.UserName) && !string.IsNullOrEmpty(openIdConnectOptionsConfig.Authority))
            {
                services
                    .AddHttpClient<AuthenticationClient>(client =>
                    {
                        // Trailing slashes collapse to exactly one, so relative request paths
                        // resolve beneath the authority instead of replacing its last segment; an
                        // authority ending in 'realm//' becomes one ending in 'realm/'.
                        var address = openIdConnectOptionsConfig.Authority.TrimEnd('/') + "/";
                        client.BaseAddress = new System.Uri(address);
                    })
                    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                    {
                        ClientCertificateOptions = ClientCertificateOption.Manual,
                        ServerCertificateCustomValidationCallback = ServerCertificateValidationHelper.ServerCertificateValidationCallback
                    });
                // When a proxy comes back, it is applied both process-wide and to the back-channel
                // handler that the handler uses for metadata, token and userinfo calls.
                var proxy = WebProxyProvider.DefineProxy(null);
                var backchannelHandler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = ServerCertificateValidationHelper.ServerCertificateValidationCallback
                };
                if (proxy != null)
                {
                    // The static default also reaches the AuthenticationClient handler above,
                    // which sets no proxy of its own and so falls back to HttpClient.DefaultProxy.
                    HttpClient.DefaultProxy = proxy;
                    backchannelHandler.UseProxy = true;
                    backchannelHandler.Proxy = proxy;
                }
                services.AddAuthentication(o =>
                {
                    // Unauthenticated requests are challenged through OpenID Connect, while the
                    // other operations use the scheme named Cookies.
                    o.DefaultScheme = "Cookies";
                    o.DefaultChallengeScheme = "OpenIdConnect";
                }).AddOpenIdConnect("OpenIdConnect", opts =>
                {
                    opts.BackchannelHttpHandler = backchannelHandler;
                    opts.RemoteAuthenticationTimeout = openIdConnectOptionsConfig.RemoteAuthenticationTimeout;
                    // The correlation and nonce cookies are marked Secure only over https, so a
                    // sign-in over plain http keeps them.
                    opts.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    opts.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    opts.Authority = openIdConnectOptionsConfig.Authority;
                    opts.RequireHttpsMetadata = openIdConnectOptionsConfig.RequireHttpsMetadata;
                    opts.ClientId = openIdConnectOptionsConfig.ClientId;
                    opts.ClientSecret = openIdConnectOptionsConfig.ClientSecret;
                    opts.CallbackPath = SIGNIN_CALLBACK;
                    opts.SignedOutCallbackPath = SIGNOUT_CALLBACK;
                    // Authorization code flow with PKCE: the code is exchanged for tokens over the
                    // back channel. SaveTokens then keeps those tokens in the authentication
                    // properties, so later requests can read them.
                    opts.ResponseType = "code";
                    opts.UsePkce = true;
                    opts.GetClaimsFromUserInfoEndpoint = true;
                    opts.SaveTokens = true;
                    // Configured scopes are added to the handler's default scopes (openid and
                    // profile) rather than replacing them.
                    foreach (var scope in openIdConnectOptionsConfig.Scope)
                    {
                        opts.Scope.Add(scope);
                    }
                    // MapAll copies every JSON property returned by the userinfo endpoint into a
                    // claim, not only the standard mapped ones.
                    opts.ClaimActions.MapAll();
                    opts.Events.OnAccessDenied = OnAccessDenied;
                    opts.Events.OnRemoteFailure = OnRemoteFailure;
                    opts.Events.OnAuthenticationFailed = OnAuthenticationFailed;
                });
            }
            else
            {
                services.AddHttpClient<AuthenticationClient>();
            }
        }

        /// <summary>
        /// Token validation or code redemption failed. The user is sent to the error page with the
        /// posted fields, and HandleResponse keeps the exception from propagating out of the
        /// handler.
        /// </summary>
        private static Task OnAuthenticationFailed(AuthenticationFailedContext context)
        {
            Log.Logger.Error(context.Exception, "OnAuthenticationFailed");
            context.Response.Redirect(BuildQueryString(context.Request));
            context.HandleResponse();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raised when the provider answers with an access_denied error, and handled the same way
        /// as a failed authentication.
        /// </summary>
        private static Task OnAccessDenied(AccessDeniedContext context)
        {
            Log.Logger.Error("OnAccessDenied");
            context.Response.Redirect(BuildQueryString(context.Request));
            context.HandleResponse();
            return Task.CompletedTask;
        }

        private static Task OnRemoteFailure(RemoteFailureContext context)
        {
            Log.Logger.Error(context.Failure, "OnRemoteFailure");
            // A callback with form fields but no error or error_description field carries no
            // provider error, so the failure's own message is shown. Otherwise the provider's
            // fields are forwarded, and a request without form fields reaches the bare error page.
            if ((context.Request.Form?.Keys?.Count > 0) && !context.Request.Form.Keys.Any(k => k.ToLower() == "error" || k.ToLower() == "error_description"))
            {
                // The message shown names the timeout as the cause. The original failure survives
                // only as the inner exception, and only the outer message reaches the URL.
                if (context.Failure.Message.Contains("Correlation failed", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    var ex = new System.Exception("Correlation failed: RemoteAuthenticationTimeout expired", context.Failure);
                    context.Response.Redirect(BuildErrorUrl(context.Request, ex));
                }
                else
                {
                    context.Response.Redirect(BuildErrorUrl(context.Request, context.Failure));
                }
            }
            else
            {
                context.Response.Redirect(BuildQueryString(context.Request));
            }
            context.HandleResponse();
            return Task.CompletedTask;
        }

        private static string BuildErrorUrl(HttpRequest request, System.Exception exception)
        {
            // Only the message is passed, encoded, as a single error parameter; for example, a
            // message "x y" yields the path base plus /OpenIdConnect/Error/?error=x%20y.
            var queryParam = new List<string>()
            {
                UrlEncoder.Default.Encode("error") + "="  + UrlEncoder.Default.Encode(exception.Message)
            };
            return request.PathBase.Value + $"/{ERROR_URL}/?" + string.Join("&", queryParam);
        }

        /// <summary>
        /// Copies every posted form field into the error page query string. A field with several
        /// values is passed as one comma-joined string. Without posted form fields it is the error
        /// page's own address.
        /// </summary>
        private static string BuildQueryString(HttpRequest request)
        {
            // For example, posted fields error=access_denied and state=abc give
            // /OpenIdConnect/Error/?error=access_denied&state=abc after the path base.
            if (request.Form?.Keys?.Count > 0)
            {
                var form = request.Form;
                var queryParamDetail = new List<string>();
                var basePath = request.PathBase.Value;
                foreach (string key in form.Keys)
                {
                    var encodedKey = UrlEncoder.Default.Encode(key);
                    var encodedValue = UrlEncoder.Default.Encode(form[key]);
                    queryParamDetail.Add(encodedKey + "=" + encodedValue);
                }
                return queryParamDetail.Count > 0 ? basePath + $"/{ERROR_URL}/?" + string.Join("&", queryParamDetail) : basePath + $"/{ERROR_URL}";
            }
            return request.PathBase.Value + $"/{ERROR_URL}";
        }

        private static async Task PostRedirect(HttpResponse response, string error, string errorDescription, string hint)
        {
            if (!response.Headers.ContainsKey(HeaderNames.CacheControl))
            {
                response.Headers.Add(HeaderNames.CacheControl, "no-store, no-cache, max-age=0");
            }
            else
            {
                response.Headers[HeaderNames.CacheControl] = "no-store, no-cache, max-age=0";
            }
            if (!response.Headers.ContainsKey(HeaderNames.Pragma))
            {
                response.Headers.Add(HeaderNames.Pragma, "no-cache");
            }
            var onLoadScript = "function(){document.forms[0].submit();}";
            var sb = new System.Text.StringBuilder();
            sb.Append("<html>");
            sb.Append("<body>");
            sb.AppendFormat("<form name='form' action='{0}' method='post'>", ERROR_URL);
            sb.AppendFormat("<input type='hidden' name='error' value='{0}'>", error);
            sb.AppendFormat("<input type='hidden' name='errorDescription' value='{0}'>", errorDescription);
            sb.AppendFormat("<input type='hidden' name='hint' value='{0}'>", hint);
            sb.Append("<noscript><button>Click to continue</button></noscript>");
            sb.Append("</form>");
            sb.AppendFormat("<script>window.addEventListener('load', {0});</script>", onLoadScript);
            sb.Append("</body>");
            sb.Append("</html>");
            response.ContentType = "text/html; charset=UTF-8";
            await response.WriteAsync(sb.ToString(), System.Text.Encoding.UTF8);
            await response.Body.FlushAsync();
        }
    }
}
