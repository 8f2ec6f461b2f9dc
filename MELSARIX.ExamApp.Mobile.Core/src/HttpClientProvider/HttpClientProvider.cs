/*
 * Builds one HttpClient per provider, routing its requests through an HttpRequestInterceptor made
 * from the authentication service, and returns that same instance on every GetClient call.
 */
using MELSARIX.ExamApp.Mobile.Core.Authentication;
using System;
using System.Net.Http;

namespace MELSARIX.ExamApp.Mobile.Core.HttpClientProvider
{
    public class HttpClientProvider : IHttpClientProvider
    {
        private readonly HttpClient httpClient;

        public HttpClientProvider(IAuthenticationService authenticationService)
        {
            httpClient = new HttpClient(new HttpRequestInterceptor(authenticationService));
            httpClient.Timeout = TimeSpan.FromMinutes(20);
        }

        public HttpClient GetClient()
        {
            return httpClient;
        }
    }
}
