/*
 * Pairs a typed result with its response category, HTTP status code and error message.
 */
using System.Net;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers
{
    public class ApiResponse<T>
    {
        public ResponseCategory Category { get; set; }

        public HttpStatusCode HttpStatusCode { get; set; }

        public T Content { get; set; }

        public string ErrorMessage { get; set; }
    }
}
