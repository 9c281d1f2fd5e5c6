/*
 * Wraps RestSharp calls with request and response logging and adds a retrying call. Each Execute
 * logs the request, blocks on the async call and logs the response at a level set by its success
 * and the optional LoggingSettings. SafeExecute repeats the typed Execute while the response has
 * status 0 or a 5xx status, sleeping between tries.
 */
using System;
using System.Threading;
using Clients.General.Enums;
using Clients.General.Settings;
using RestSharp;
using Serilog;
using Serilog.Events;

namespace Clients.General.Extensions
{
    public static class RestClientExtensions
    {
        public static RestResponse<T> Execute<T>(this RestClient client, RestRequest request, ILogger logger, LoggingSettings? settings = null)
        {
            LogRequest(request, logger);

            // GetResult blocks the calling thread and rethrows an exception as it is, not wrapped
            // in an AggregateException.
            var response = client.ExecuteAsync<T>(request).GetAwaiter().GetResult();

            LogResponse(request, response, logger, settings);

            return response;
        }

        public static RestResponse Execute(this RestClient client, RestRequest request, ILogger logger)
        {
            LogRequest(request, logger);

            var response = client.ExecuteAsync(request).GetAwaiter().GetResult();

            LogResponse(request, response, logger, null);

            return response;
        }

        /// <summary>
        /// attempts counts every call, the first included: 5 sends the request at most five times,
        /// and 0 or 1 sends it once; the last response is returned even if it still failed.
        /// </summary>
        public static RestResponse<T> SafeExecute<T>(this RestClient client, RestRequest request, ILogger logger, int attempts, int delaySeconds)
        {
            var response = client.Execute<T>(request, logger);

            for (var attempt = 1; attempt < attempts && IsWorthRetrying(response); attempt++)
            {
                logger?.Warning("Попытка {Attempt} из {Attempts} запроса {Method} {Resource} не удалась, повтор через {DelaySeconds} с",
                    attempt, attempts, request.Method, request.Resource, delaySeconds);

                Thread.Sleep(TimeSpan.FromSeconds(delaySeconds));

                response = client.Execute<T>(request, logger);
            }

            return response;
        }

        // Нет ответа (соединение не установлено, истек таймаут) или ошибка сервера 5xx;
        // RestSharp считает Error и ответы 4xx, поэтому смотрим на код ответа
        private static bool IsWorthRetrying(RestResponse response) =>
            response.StatusCode == 0 || (int)response.StatusCode >= 500;

        private static void LogRequest(RestRequest request, ILogger logger)
        {
            logger?.Information("Запрос {Method} {Resource}", request.Method, request.Resource);
        }

        private static void LogResponse(RestRequest request, RestResponse response, ILogger logger, LoggingSettings? settings)
        {
            // A failure is logged as Error only with ForceSend and as Warning otherwise, null
            // settings included.
            var level = response.IsSuccessful
                ? LogEventLevel.Information
                : settings?.SentryHandling == HandlingType.ForceSend ? LogEventLevel.Error : LogEventLevel.Warning;

            // The int cast logs a missing response as 0, and ErrorException carries the transport
            // error if there is one.
            logger?.Write(level, response.ErrorException, "Ответ на запрос {Method} {Resource}: {StatusCode} {Content}",
                request.Method, request.Resource, (int)response.StatusCode, response.Content);
        }
    }
}
