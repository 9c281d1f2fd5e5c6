/*
 * Sends payment operations (create, cancel, return and status check) to the service through one
 * RestClient built in the constructor from the YandexPayConfig. Each method builds a request with
 * its own path, HTTP method and timeout, runs it through an execute extension with the shared
 * logger, and returns the RestSharp response. An exception thrown while a request is built or run
 * is caught and logged. It then becomes a response whose Data has Code set to Error and carries
 * the exception message, so callers get a response object instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Serilog;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Clients.ZendeNix.Models;
using Clients.ZendeNix.Base;
using Clients.ZendeNix.Enums;
using Clients.General.Extensions;
using Clients.General.Enums;
using Clients.General.Settings;

namespace Clients.ZendeNix.Payment
{
    public class PaymentClient: IPaymentClient
    {
        public ILogger Logger { get; set; }
        public RestClient RestClient { get; set; }
        public YandexPayConfig Settings { get; }

        /// <summary>
        /// Server, ApiKey and UserToken are read only here and built into the RestClient, so later
        /// changes to them on the config object do not reach requests. PosKey and
        /// PayLifetimeInSecond are read again on each call. new Uri throws if Server is null or not
        /// an absolute address.
        /// </summary>
        public PaymentClient(ILogger logger
            , YandexPayConfig settings
            , Func<HttpMessageHandler, HttpMessageHandler>? configureMessageHandler = null)
        {
            Logger      = logger;            
            Settings    = settings;

            // A static, process-wide setting; each construction of this client or of the POS and
            // staff clients sets it again.
            ServicePointManager.UseNagleAlgorithm = false;

            // Client-wide limits: a 10000 ms maximum timeout and up to two redirects followed.
            // Deserialization failures are reported on the response instead of thrown, and the
            // optional hook lets a caller wrap the HTTP message handler.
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

            // The authenticator adds the key and token headers to each request. UseNewtonsoftJson
            // routes bodies and replies through Newtonsoft, so the JsonProperty names on the
            // models apply.
            RestClient = new RestClient(options) { Authenticator = new Authenticator(Settings.ApiKey, Settings.UserToken) };
            RestClient.UseNewtonsoftJson();
        }

        private const string PaymentCreatePath = "api/s1/operation/create";
        private const string PaymentCancelPath = "api/s1/operation/cancel";
        private const string PaymentReturnPath = "api/s1/operation/return";
        private const string PaymentCheckStatusPath = "/operation/result";

        /// <summary>
        /// Sends the amount with the configured lifetime and POS key. A null items list becomes a
        /// null Items array, and a null staff list is left out of the JSON.
        /// </summary>
        public RestResponse<CreateResponse> Create(decimal cost,List<OrderItem> items,List<Staff>? staff = null)
        {
            try
            {
                var requestData = new CreateBody
                {
                    Cost     = cost,
                    Duration = Settings.PayLifetimeInSecond,
                    Items    = items?.ToArray(),
                    Key      = Settings.PosKey,
                    Staff    = staff
                };

                // Per-request timeout of 5000 ms, shorter than the client-wide 10000 ms.
                var request = new RestRequest
                {
                    Resource = PaymentCreatePath,
                    Method = Method.Post,
                    Timeout  = (int)TimeSpan.FromSeconds(5).TotalMilliseconds
                }.AddJsonBody(requestData);

                // Only this call passes logging settings to the execute extension, with
                // SentryHandling set to ForceSend.
                return RestClient.Execute<CreateResponse>(request,Logger,new LoggingSettings {SentryHandling = HandlingType.ForceSend});
            }
            catch (Exception ex)
            {
                Logger.Information(ex,"При создании операции оплаты произошел сбой: {ExMessage}",ex.Message);

                // No response object was obtained, so CodeError stays None, and the exception
                // message fills both ErrorMessage and Data.Error.
                return new RestResponse<CreateResponse>
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                    Data = new CreateResponse { Code = ResponseCode.Error, CodeError = ResponseCodeError.None, Error = ex.Message }
                };
            }
        }

        /// <summary>
        /// Amount-only create. It passes an empty list, so Items is sent as an empty array rather
        /// than null, and staff is left out.
        /// </summary>
        public RestResponse<CreateResponse> Create(decimal cost) => Create(cost, Enumerable.Empty<OrderItem>().ToList());

        /// <summary>
        /// The body carries only the POS key and no sale token, so any choice of which operation to
        /// cancel rests with the server.
        /// </summary>
        public RestResponse<CancelResponse> Cancel()
        {
            try
            {
                // Request timeout of 30000 ms, three times the client-wide 10000 ms.
                var request = new RestRequest
                {
                    Resource = PaymentCancelPath,
                    Method = Method.Post,
                    Timeout  = (int)TimeSpan.FromSeconds(30).TotalMilliseconds
                }.AddJsonBody(new {key = Settings.PosKey});

                return RestClient.Execute<CancelResponse>(request, Logger);
            }
            catch (Exception ex)
            {
                Logger.Error(ex,"при отмене последней операции произошел сбой: {ExMessage}",ex.Message);

                return new RestResponse<CancelResponse>
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                    Data = new CancelResponse { Code = ResponseCode.Error, CodeError = ResponseCodeError.None, Error = ex.Message }
                };
            }
        }

        /// <summary>
        /// Return for one sale, identified by its token, which is sent in the JSON body as
        /// sale_token.
        /// </summary>
        public RestResponse<ReturnResponse> Return(string saleToken)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = PaymentReturnPath,
                    Method = Method.Post,
                    Timeout  = (int)TimeSpan.FromSeconds(30).TotalMilliseconds
                }.AddJsonBody(new {sale_token = saleToken});

                // Uses the SafeExecute extension instead of Execute, unlike the other calls in
                // this class.
                return RestClient.SafeExecute<ReturnResponse>(request, Logger, 25, 25);
            }
            catch (Exception ex)
            {
                Logger.Error(ex,"При возврате средств за оплаченную операцию произошел сбой: {ExMessage}",ex.Message);

                return new RestResponse<ReturnResponse>
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                    Data = new ReturnResponse { Code = ResponseCode.Error, CodeError = ResponseCodeError.None, Error = ex.Message }
                };
            }
        }

        /// <summary>
        /// Status check: a GET carrying the sale token as the sale_token query parameter, with a
        /// 10000 ms timeout.
        /// </summary>
        public RestResponse<CheckPaymentResponse> CheckPayment(string saleToken)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = PaymentCheckStatusPath,
                    Method = Method.Get,
                    Timeout  = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                }.AddQueryParameter("sale_token",saleToken);

                return RestClient.Execute<CheckPaymentResponse>(request, Logger);
            }
            catch (Exception ex)
            {
                Logger.Error(ex,"При проверки статуса платежа произошел сбой: {ExMessage}",ex.Message);

                // Result is set to null explicitly, so a check that threw carries no outcome flag.
                return new RestResponse<CheckPaymentResponse>
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                    Data = new CheckPaymentResponse { Code = ResponseCode.Error, CodeError = ResponseCodeError.None, Error = ex.Message,Result = null}
                };
            }
        }
    }
}
