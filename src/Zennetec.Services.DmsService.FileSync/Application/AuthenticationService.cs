using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.Application
{
    /// <summary>
    /// Signs in at the sign-in service that <see cref="AuthSettings"/> names and keeps the bearer token
    /// for the API controllers.
    /// </summary>
    public class AuthenticationService
    {
        private readonly AuthSettings _settings;
        private readonly IHttpClientFactory _httpClientFactory;
        private string _token;

        public AuthenticationService(AuthSettings settings, IHttpClientFactory httpClientFactory)
        {
            _settings = settings;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Returns the bearer token, signing in first when there is none yet; null when sign-in fails.
        /// </summary>
        public async Task<string> GetToken()
        {
            if (_token != null)
            {
                return _token;
            }

            try
            {
                using var client = _httpClientFactory.CreateClient();
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["username"] = _settings.UserName,
                    ["password"] = _settings.Password
                });
                using var response = await client.PostAsync(new Uri(new Uri(_settings.AuthorityUri), "connect/token"), form);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Sign-in as {UserName} was refused with {StatusCode}", _settings.UserName, (int)response.StatusCode);
                    return null;
                }

                _token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
            }
            catch (HttpRequestException ex)
            {
                Log.Warning("Sign-in failed: {Message}", ex.Message);
            }
            return _token;
        }
    }
}
