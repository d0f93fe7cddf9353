/*
 * Registers typed HTTP clients for the client, folder, project and document API controllers, along
 * with the sign-in service and a Polly policy registry they rely on. RegisterHttpClients adds the
 * registry first, then the settings and one shared AuthenticationService, then each typed client.
 * Each client's HttpClient gets a base address from the settings and a user agent header. Only the
 * document client has a policy handler, and its policy is picked per request from the registry by
 * HTTP method.
 */
using Zennetec.Services.DmsService.FileSync.ApiControllers;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.Application;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http.Headers;
using Polly.Registry;
using Polly;
using Polly.Retry;
using System.Net.Http;
using System.Reflection;

namespace Zennetec.Services.DmsService.FileSync
{
    /// <summary>
    /// Helper class for registering HttpClients and PollyPolicies
    /// </summary>
    public static class HttpClientHelper
    {
        /// <summary>
        /// Returns the same collection so calls can be chained. The client, folder and document
        /// controllers use DmsBaseUri, and the project controller uses ProjectBaseUri.
        /// </summary>
        public static IServiceCollection RegisterHttpClients(this IServiceCollection services, AuthSettings settings)
        {
            //Polly
            services.RegisterRetryPolicy();

            // Sign-in, shared by the controllers
            services.AddSingleton(settings);
            services.AddSingleton<AuthenticationService>();

            // Client
            services.AddHttpClient<IClientController, ClientController>(c => ConfigureHttpClient(c, settings.DmsBaseUri));

            // Folder
            services.AddHttpClient<IFolderController, FolderController>(c => ConfigureHttpClient(c, settings.DmsBaseUri));

            // Project
            services.AddHttpClient<IProjectController, ProjectController>(c => ConfigureHttpClient(c, settings.ProjectBaseUri));

            // Document
            services.AddHttpClient<IDocumentController, DocumentController>(c => ConfigureHttpClient(c, settings.DmsBaseUri))
                .AddPolicyHandlerFromRegistry(PollyHelper.DocumentControllerPolicySelector);

            return services;
        }

        /// <summary>
        /// The Uri constructor throws if baseUri is not an absolute URI. The user agent carries a
        /// fixed product token plus the executing assembly's version.
        /// </summary>
        private static void ConfigureHttpClient(HttpClient client, string baseUri)
        {
            client.BaseAddress = new Uri(baseUri);
            var userAgentHeader = new ProductInfoHeaderValue(new ProductHeaderValue("ProstreamSync", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            client.DefaultRequestHeaders.UserAgent.Add(userAgentHeader);
        }
    }

    /// <summary>
    /// Helper class for default Polly retry policies
    /// </summary>
    internal static class PollyHelper
    {
        internal static PolicyRegistry policyRegistry;

        static PollyHelper()
        {
            // The first policy catches ObjectDisposedException and retries up to 3 times with a
            // fixed 5 second wait, so one request can run 4 times. The second passes calls through
            // unchanged.
            policyRegistry = new PolicyRegistry
            {
                {
                    "objectDisposedPolicy",
                    Policy<HttpResponseMessage>
                        .Handle<ObjectDisposedException>()
                        .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(5))
                },
                {
                    "noOpPolicy",
                    Policy.NoOpAsync().AsAsyncPolicy<HttpResponseMessage>()
                }
            };
        }

        internal static IServiceCollection RegisterRetryPolicy(this IServiceCollection services)
        {
            services.AddPolicyRegistry(policyRegistry);

            return services;
        }
        /// <summary>
        /// GET requests get the retry policy and every other method gets the pass-through policy,
        /// so this handler never repeats uploads, creates or deletes.
        /// </summary>
        internal static IAsyncPolicy<HttpResponseMessage> DocumentControllerPolicySelector(IReadOnlyPolicyRegistry<string> policyRegistry, HttpRequestMessage httpRequestMessage)
        {
            if (httpRequestMessage.Method == HttpMethod.Get)
            {
                return policyRegistry.Get<IAsyncPolicy<HttpResponseMessage>>("objectDisposedPolicy");
            }
            else
            {
                return policyRegistry.Get<IAsyncPolicy<HttpResponseMessage>>("noOpPolicy");
            }


        }

    }


}
