/*
 * Converts JWT exp values, which are Unix seconds, into UTC DateTime values and remaining-second
 * counts. The source is either a ClaimsPrincipal's claims or the access token of a
 * TokenResponseModel. If conversion fails, the result falls back to the current UTC time, so an
 * unreadable expiry looks like one that has just run out.
 */
using Allabex.Webservice.Client.Models;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;

namespace web_core.Controllers
{
    public static class OpenIdConnectHelper
    {
        /// <summary>
        /// A null string converts to zero and gives the Unix epoch, not the fallback. Text that
        /// cannot be parsed, or a value FromUnixTimeSeconds rejects, is caught and yields the UTC
        /// time taken on entry.
        /// </summary>
        public static DateTime ExpToDatetime(string exp)
        {
                var now = DateTime.UtcNow;
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds((long)Convert.ToDouble(exp)).DateTime;
            }
            catch
            {
                return now;
            }
        }

        public static DateTime GetTokenExpiration(this ClaimsPrincipal user)
        {
            var now = DateTime.UtcNow;
            DateTime tokenDateTime;
            try
            {
                string expClaim = user.Claims.FirstOrDefault(x => x.Type == "exp")?.Value;
                tokenDateTime = ExpToDatetime(expClaim);
            }
            catch
            {
                tokenDateTime = now;
            }
            return tokenDateTime;
        }

        public static DateTime GetTokenExpiration(this TokenResponseModel tokenResponseModel)
        {
            var now = DateTime.UtcNow;
            DateTime tokenDateTime;
            try
            {
                var handler = new JwtSecurityTokenHandler();
                // The access token is only read, not validated. A missing or malformed token makes
                // ReadJwtToken throw, and the expiry falls back to now.
                var jsonToken = handler.ReadJwtToken(tokenResponseModel.AccessToken);
                string expClaim = jsonToken.Claims.FirstOrDefault(x => x.Type == "exp")?.Value;
                tokenDateTime = ExpToDatetime(expClaim);
            }
            catch
            {
                tokenDateTime = now;
            }
            return tokenDateTime;
        }

        /// <summary>
        /// Returns the seconds until expiry, truncated toward zero: an exp 90.7 seconds ahead gives
        /// 90. A past exp gives a negative count, and an unreadable exp gives about zero, because
        /// the expiry falls back to now.
        /// </summary>
        public static int GetTokenRemainingSeconds(this ClaimsPrincipal user)
        {
            try
            {
                DateTime tokenDateTime = GetTokenExpiration(user);
                TimeSpan remaining = tokenDateTime - DateTime.UtcNow;
                return (int)remaining.TotalSeconds;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Does the same computation for the access token of a token response.
        /// </summary>
        public static int GetTokenRemainingSeconds(this TokenResponseModel tokenResponseModel)
        {
            try
            {
                DateTime tokenDateTime = tokenResponseModel.GetTokenExpiration();
                TimeSpan remaining = tokenDateTime - DateTime.UtcNow;
                return (int)remaining.TotalSeconds;
            }
            catch
            {
                return -1;
            }
        }
    }
}
