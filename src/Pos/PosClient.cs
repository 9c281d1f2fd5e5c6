/*
 * Lists and creates POS entries through its own RestClient, set up like the payment client's with
 * the same headers, limits and Newtonsoft serialization. GetPos returns the raw typed response.
 * GetPosList builds on it and turns non-success or an exception into an empty list. CreatePost
 * returns the created entry, or null on failure. Both of those methods report failure only through
 * their return value and an error log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;
using RestSharp;
using Clients.ZendeNix.Models;
using Clients.ZendeNix.Base;
using Clients.General.Extensions;
 
namespace Clients.ZendeNix.Pos
{
    public class PosClient : IPosClient
    {
        private readonly RestClient _client;
        private readonly ILogger _logger;
        private const string PosListPath = "api/s1/accounts";
        private const string PosCreatePath = "api/s1/account/create";

        /// <summary>
        /// Only Server, ApiKey and UserToken are read from settings; the config object itself is
        /// not kept.
        /// </summary>
        public PosClient(ILogger logger
            , YandexPayConfig settings
            , Func<HttpMessageHandler, HttpMessageHandler>? configureMessageHandler = null)
        {
            _logger = logger;
            ServicePointManager.UseNagleAlgorithm = false;

            var options = new RestClientOptions
            {
                BaseUrl               = new Uri(settings.Server),
                MaxTimeout            = (int)TimeSpan.FromSeconds(10).TotalMilliseconds,
                FollowRedirects       = true,
                MaxRedirects          = 2,
                ThrowOnDeserializationError = false,
                Expect100Continue = true,
                ConfigureMessageHandler = configureMessageHandler
            };

            _client = new RestClient(options) { Authenticator = new Authenticator(settings.ApiKey,settings.UserToken) };
            _client.UseNewtonsoftJson();
        }

        /// <summary>
        /// An exception is logged at Information level and answered with a response whose Data is
        /// an empty list and whose ErrorException and ErrorMessage are set.
        /// </summary>
        public RestResponse<List<PosData>?> GetPos()
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = PosListPath,
                    Method = Method.Get,
                    Timeout  = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                };

                return _client.Execute<List<PosData>?>(request,_logger);
            }
            catch (Exception ex)
            {
                _logger.Information(ex,"{ExMessage}",ex.Message);

                return new RestResponse<List<PosData>?>
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                    Data =  Enumerable.Empty<PosData>().ToList()
                };
            }
        }

        /// <summary>
        /// An unsuccessful response is thrown as an exception with the raw body as its message, so
        /// the single catch logs it together with real exceptions and both end in an empty list.
        /// </summary>
        public List<PosData> GetPosList()
        {
            try
            {
                var result = GetPos();

                if (!result.IsSuccessful)
                {
                    throw new Exception(result.Content);
                }

                return result.Data;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex,"При запросе списка касс произошел сбой: {ExMessage}",ex.Message);
            }

            // Reached only through the catch; the success path returns inside the try.
            return new List<PosData>();
        }

        /// <summary>
        /// Posts the name and returns the parsed entry. On an unsuccessful response the body text
        /// is thrown and logged, and null is returned.
        /// </summary>
        public PosData? CreatePost(string posName)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = PosCreatePath,
                    Method = Method.Post,
                    Timeout  = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                }.AddJsonBody(new {name = posName});

                var result  = _client.Execute<PosData>(request, _logger);

                if (!result.IsSuccessful)
                {
                    throw new Exception(result.Content);
                }

                return result.Data;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex,"При запросе создания кассы произошел сбой: {ExMessage}",ex.Message);
            }

            // Reached only after the catch has logged the failure.
            return null;
        }
    }
}
