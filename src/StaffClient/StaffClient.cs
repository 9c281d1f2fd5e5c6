/*
 * Fetches the staff list with a GET through its own RestClient, configured the same way as the
 * payment and POS clients. The reply is returned untyped, so callers read the body text
 * themselves. An exception is logged and turned into a response that carries it.
 */
using System;
using System.Net;
using System.Net.Http;
using Serilog;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Clients.ZendeNix.Models;
using Clients.ZendeNix.Base;
using Newtonsoft.Json;
using Clients.General.Extensions;
using Clients.General.Enums;
using Clients.General.Settings;

namespace Clients.ZendeNix.StaffClient
{
    public class StaffClient: IStaffClient
    {
        public ILogger Logger { get; set; }
        public RestClient RestClient { get; set; }
        public YandexPayConfig Settings { get; }

        /// <summary>
        /// Keeps the settings object, but Server, ApiKey and UserToken are read only once, here.
        /// </summary>
        public StaffClient(ILogger logger
            , YandexPayConfig settings
            , Func<HttpMessageHandler, HttpMessageHandler>? configureMessageHandler = null)
        {
            Logger      = logger;            
            Settings    = settings;

            ServicePointManager.UseNagleAlgorithm = false;

            var options = new RestClientOptions
            {
                BaseUrl               = new Uri(Settings.Server),
                MaxTimeout            = (int)TimeSpan.FromSeconds(10).TotalMilliseconds,
                FollowRedirects       = true,
                MaxRedirects          = 2,
                ThrowOnDeserializationError = false,
                Expect100Continue = true,
                ConfigureMessageHandler = configureMessageHandler
            };

            RestClient = new RestClient(options) { Authenticator = new Authenticator(Settings.ApiKey, Settings.UserToken) };
            RestClient.UseNewtonsoftJson();
        }

        private const string GetStaffPath = "api/s1/staff";

        /// <summary>
        /// The non-generic execute extension is used, so no model is deserialized and the response
        /// has no typed Data.
        /// </summary>
        public RestResponse GetStaff()
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = GetStaffPath,
                    Method = Method.Get,
                    Timeout  = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                };

                return RestClient.Execute(request,Logger);
            }
            catch (Exception ex)
            {
                Logger.Error(ex,"При получении списка сотрудников приозошла ошибка: {ExMessage}",ex.Message);

                // The fallback response sets only ErrorException and ErrorMessage; it has no body
                // content.
                return new RestResponse
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message
                };
            }
        }
    }
}
