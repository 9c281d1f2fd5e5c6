/*
 * Tests the client request path with no network. The handler factory from Answer ignores the
 * handler it is given and returns a StubHandler, which records each request and answers from a
 * fixed list, while log events go to an in-memory sink. The tests check the log level of a failed
 * create against a failed cancel, where SafeExecute stops retrying, and the api-key and user-token
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.Extensions;
using Clients.ZendeNix.Enums;
using Clients.ZendeNix.Models;
using Clients.ZendeNix.Payment;
using Clients.ZendeNix.StaffClient;
using RestSharp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Clients.ZendeNix.Tests
{
    public class ExecuteTests
    {
        private static readonly YandexPayConfig Config = new YandexPayConfig
        {
            Server              = "http://zendenix.test/",
            ApiKey              = "key-1",
            UserToken           = "token-1",
            PayLifetimeInSecond = 60,
            PosKey              = "pos-1"
        };

        /// <summary>
        /// xUnit makes a new instance for each test, so both collections start empty in every test.
        /// </summary>
        private readonly List<HttpRequestMessage> _requests = new List<HttpRequestMessage>();
        private readonly EventSink _sink = new EventSink();

        private Func<HttpMessageHandler, HttpMessageHandler> Answer(params Func<HttpResponseMessage>[] answers) =>
            _ => new StubHandler(request =>
            {
                _requests.Add(request);
                // Request n gets answer n, and the last answer repeats once the list ends: with
                // three answers, requests 1 to 4 get the answers at index 0, 1, 2, 2.
                var response = answers[Math.Min(_requests.Count, answers.Length) - 1]();
                response.RequestMessage = request;
                return response;
            });

        private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
            new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

        /// <summary>
        /// Each read builds a new logger, but all of them write to the same sink at Verbose, so
        /// Information events are kept too.
        /// </summary>
        private ILogger Logger => new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(_sink).CreateLogger();

        [Fact]
        public void FailedCreateIsLoggedAsErrorAndFailedCancelAsWarning()
        {
            var client = new PaymentClient(Logger, Config, Answer(() => Json(HttpStatusCode.Forbidden, "{\"code\":0,\"CodeError\":403}")));

            // A failed Create must log Error and no Warning, which LogResponse gives only with
            // ForceSend; the 403 body's CodeError must read as InvalidRequestParameters.
            Assert.Equal(ResponseCodeError.InvalidRequestParameters, client.Create(0).Data.CodeError);
            Assert.Contains(_sink.Events, e => e.Level == LogEventLevel.Error);
            Assert.DoesNotContain(_sink.Events, e => e.Level == LogEventLevel.Warning);

            // Cleared so that the Cancel checks see only the events Cancel produced.
            _sink.Events.Clear();
            client.Cancel();
            Assert.Contains(_sink.Events, e => e.Level == LogEventLevel.Warning);
            Assert.DoesNotContain(_sink.Events, e => e.Level == LogEventLevel.Error);
        }

        [Fact]
        public void SafeExecuteRetriesWithoutAnswerButNotAfterClientError()
        {
            // A thrown HttpRequestException leaves status 0 and 502 is a 5xx, so SafeExecute
            // retries after both and stops at the 409: three requests of the five allowed.
            var client = new PaymentClient(Logger, Config, Answer(
                () => throw new HttpRequestException("connection refused"),
                () => Json(HttpStatusCode.BadGateway, ""),
                () => Json(HttpStatusCode.Conflict, "{\"code\":0,\"CodeError\":103}")));

            var response = client.RestClient.SafeExecute<ReturnResponse>(new RestRequest("api/s1/operation/return", Method.Post), Logger, 5, 0);

            Assert.Equal(3, _requests.Count);
            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
            Assert.Equal(ResponseCodeError.OperationInReturnStatus, response.Data.CodeError);
            Assert.All(_requests, r => Assert.Equal(new[] { "key-1" }, r.Headers.GetValues("api-key")));
        }

        [Fact]
        public void RequestsCarryApiKeyAndUserToken()
        {
            var client = new StaffClient.StaffClient(Logger, Config, Answer(() => Json(HttpStatusCode.OK, "[]")));

            Assert.True(client.GetStaff().IsSuccessful);
            Assert.Equal("key-1", _requests.Single().Headers.GetValues("api-key").Single());
            Assert.Equal("token-1", _requests.Single().Headers.GetValues("user-token").Single());
        }

        /// <summary>
        /// SendAsync calls the function directly, so an exception it throws comes out of SendAsync
        /// at once rather than as a faulted task.
        /// </summary>
        private class StubHandler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

            public StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(_answer(request));
        }

        private class EventSink : ILogEventSink
        {
            public List<LogEvent> Events { get; } = new List<LogEvent>();

            public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        }
    }
}
