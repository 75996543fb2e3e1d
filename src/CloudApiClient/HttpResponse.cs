/*
 * Holds only the status code of a server answer; ApiClient pairs it with the body.
 */
using System.Net;

namespace CloudApiClient.Http
{
    public class HttpResponse
    {
        public HttpStatusCode StatusCode { get; set; }
    }
}
