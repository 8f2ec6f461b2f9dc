/*
 * Signs in by posting a client-credentials form with the configured ClientId to the "token"
 * address resolved against Authority, then reads the account name and access token from the JSON
 * reply into UserAuthenticationContext. UserSignedIn is raised only when that whole path succeeds.
 * SignOutAsync clears the context and then raises UserSignedOut. HttpRequestInterceptor reads the
 * stored token on each request, so the order is sign in, then call the web API.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.Authentication
{
    /// <summary>
    /// Signs in with the sign-in service's token endpoint and keeps the signed-in account and its
    /// access token until sign-out.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        private readonly ILogger logger;
        private readonly AuthenticationConfiguration authenticationConfiguration;
        /// <summary>
        /// This client has no HttpRequestInterceptor in its pipeline, so the token request carries
        /// no bearer header.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();

        public AuthenticationService(ILogger logger, AuthenticationConfiguration authenticationConfiguration)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.authenticationConfiguration = authenticationConfiguration ?? throw new ArgumentNullException(nameof(authenticationConfiguration));
        }

        /// <summary>
        /// Replaced on each successful sign-in and set to null by SignOutAsync. A failed attempt
        /// leaves the earlier value untouched.
        /// </summary>
        public UserAuthenticationContext UserAuthenticationContext { get; private set; }

        public event EventHandler UserSignedIn;

        public event EventHandler UserSignedOut;

        /// <summary>
        /// A failed sign-in is logged and leaves the user signed out.
        /// </summary>
        public async Task SignInInteractiveAsync()
        {
            // Building the form, the network call, a non-success status (EnsureSuccessStatusCode
            // throws) and JSON parsing all fail into the one catch below.
            try
            {
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", authenticationConfiguration.ClientId }
                });
                // Uri resolution keeps the Authority's last path segment only if it ends in a
                // slash: ".../auth/" gives ".../auth/token", while ".../auth" gives ".../token".
                var httpResponse = await httpClient.PostAsync(new Uri(authenticationConfiguration.Authority, "token"), content);
                httpResponse.EnsureSuccessStatusCode();

                var token = JObject.Parse(await httpResponse.Content.ReadAsStringAsync());
                // An absent field casts to null, so a reply without access_token still counts as a
                // sign-in. The interceptor then sends no header.
                UserAuthenticationContext = new UserAuthenticationContext
                {
                    UserPrincipalName = (string)token["user_principal_name"],
                    AccessToken = (string)token["access_token"]
                };
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to sign in.");
                return;
            }

            // Raised outside the try, so an exception thrown by a handler reaches the caller
            // instead of being logged as a sign-in failure.
            UserSignedIn?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Completes synchronously and raises the event even when nobody was signed in. Handlers
        /// already see a null context.
        /// </summary>
        public Task SignOutAsync()
        {
            UserAuthenticationContext = null;
            UserSignedOut?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}
