/*
 * A message handler that adds the current access token as a bearer Authorization header to each
 * outgoing request, then passes the request on to an HttpClientHandler it creates itself.
 */
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.HttpClientProvider
{
    /// <summary>
    /// Sends the signed-in account's access token with each request.
    /// </summary>
    public class HttpRequestInterceptor : DelegatingHandler
    {
        private readonly IAuthenticationService authenticationService;

        public HttpRequestInterceptor(IAuthenticationService authenticationService) : base(new HttpClientHandler())
        {
            this.authenticationService = authenticationService;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Read on every request, so a sign-in or sign-out after the client was built takes
            // effect on the next call. With no token, the request goes out unchanged.
            var accessToken = authenticationService.UserAuthenticationContext?.AccessToken;
            if (accessToken != null)
            {
                // Replaces any Authorization header the caller had already set.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
