/*
 * Supplies an HttpClient to code that sends web requests.
 */
using System.Net.Http;

namespace MELSARIX.ExamApp.Mobile.Core.HttpClientProvider
{
    public interface IHttpClientProvider
    {
        HttpClient GetClient();
    }
}
