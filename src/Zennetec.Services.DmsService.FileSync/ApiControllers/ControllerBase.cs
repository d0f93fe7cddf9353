/*
 * Sends every DMS call along one path. The helpers build the content; SendRequest attaches a
 * bearer token from AuthenticationService, sends the request on the shared HttpClient and sorts
 * the outcome into Success, RemoteError or ClientError. GetRequest returns the deserialized body
 * or the default of T, and the bool helpers return true only for Success, so callers never see the
 * status code or the caught exception.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.Application;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers
{
    /// <summary>
    /// Sends requests to the DMS with the bearer token of the signed-in user. A refused or failed call
    /// is logged and comes back as null or false, never as an exception.
    /// </summary>
    public abstract class ControllerBase
    {
        private readonly AuthenticationService _authService;
        private readonly HttpClient _httpClient;

        protected ControllerBase(AuthenticationService authService, HttpClient httpClient)
        {
            _authService = authService;
            _httpClient = httpClient;
        }

        protected async Task<T> GetRequest<T>(string uri, CancellationToken token = default)
        {
            // On any failure, and on a 204 answer, Content stays unset and the caller gets null
            // for reference types.
            var response = await SendRequest(HttpMethod.Get, uri, null, async content => JsonConvert.DeserializeObject<T>(await content.ReadAsStringAsync(token)), token);
            return response.Content;
        }

        protected async Task<bool> PostRequest(string uri, object body, CancellationToken token = default)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return (await SendRequest<object>(HttpMethod.Post, uri, content, null, token)).Category == ResponseCategory.Success;
        }

        protected async Task<bool> UploadRequest(string uri, string filePath, CancellationToken token = default)
        {
            // The whole file is read into memory here, before SendRequest runs, so an error
            // reading it is outside that method's exception handler.
            var content = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, token));
            return (await SendRequest<object>(HttpMethod.Post, uri, content, null, token)).Category == ResponseCategory.Success;
        }

        protected async Task<bool> DownloadRequest(string uri, string path, CancellationToken token = default)
        {
            var response = await SendRequest(HttpMethod.Get, uri, null, content => content.ReadAsByteArrayAsync(token), token);
            if (response.Category == ResponseCategory.Success)
            {
                // The file is written only after a success status, so a refused download leaves
                // any existing file at path untouched.
                await File.WriteAllBytesAsync(path, response.Content, token);
            }
            return response.Category == ResponseCategory.Success;
        }

        protected async Task<bool> DeleteRequest(string uri)
        {
            // This call takes no cancellation token, so it runs until the HttpClient finishes or
            // times out.
            return (await SendRequest<object>(HttpMethod.Delete, uri, null, null, default)).Category == ResponseCategory.Success;
        }

        private async Task<ApiResponse<T>> SendRequest<T>(HttpMethod method, string uri, HttpContent content, Func<HttpContent, Task<T>> read, CancellationToken token)
        {
            var result = new ApiResponse<T>();
            try
            {
                using var request = new HttpRequestMessage(method, uri) { Content = content };
                // A token is requested for each call. When sign-in fails it is null, and the
                // request is still sent.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _authService.GetToken());
                // The response is disposed when this method returns. That is why the body is read
                // through the read delegate inside the method rather than handed back.
                using var response = await _httpClient.SendAsync(request, token);
                result.HttpStatusCode = response.StatusCode;
                if (!response.IsSuccessStatusCode)
                {
                    result.Category = ResponseCategory.RemoteError;
                    result.ErrorMessage = await response.Content.ReadAsStringAsync(token);
                    Log.Warning("{Method} {Uri} was answered with {StatusCode}", method, uri, (int)response.StatusCode);
                    return result;
                }

                result.Category = ResponseCategory.Success;
                // A 204 has no body to parse. A null read delegate means the caller needs only the
                // category.
                if (read != null && response.StatusCode != HttpStatusCode.NoContent)
                {
                    result.Content = await read(response.Content);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is JsonException || ex is IOException)
            {
                result.Category = ResponseCategory.ClientError;
                result.ErrorMessage = ex.Message;
                Log.Warning("{Method} {Uri} failed: {Message}", method, uri, ex.Message);
            }
            return result;
        }
    }
}
