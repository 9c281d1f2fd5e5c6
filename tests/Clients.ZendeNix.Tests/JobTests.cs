/*
 * Runs the library's clients against the in-process ZendeNixServer, which is started once on a
 * free loopback port and shared by every test in the class. Config builds client settings from
 * that server's address and its ApiKey and UserToken configuration, and NewPaymentClient gives
 * each test a new cash desk. A sale is paid only through the server's test/pay route, sent
 * directly over HttpClient. One test starts a throwaway server of its own to send a reply split
 * over two frames and to try a path with no route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Clients.ZendeNix.Enums;
using Clients.ZendeNix.Models;
using Clients.ZendeNix.Payment;
using Clients.ZendeNix.Pos;
using Clients.ZendeNix.Stubs;
using Clients.ZendeNix.WebSocket;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Serilog;
using Xunit;

namespace Clients.ZendeNix.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Static, so the server starts on the first use of the class and stays up; port 0 in
        /// StartServer lets the system choose a port, which Server.Urls reports once the server has
        /// started.
        /// </summary>
        private static readonly WebApplication Server = StartServer();
        private static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

        private static WebApplication StartServer()
        {
            var server = ZendeNixServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
            // StartAsync returns once the server listens, unlike Run, which would block here.
            server.StartAsync().GetAwaiter().GetResult();
            return server;
        }

        /// <summary>
        /// Server.Urls.First() has no trailing slash, so one is added; apiKey replaces the server's
        /// key so that a test can send a wrong one.
        /// </summary>
        private static YandexPayConfig Config(string posKey = null, string apiKey = null) => new YandexPayConfig
        {
            Server              = Server.Urls.First() + "/",
            ApiKey              = apiKey ?? Server.Configuration["ApiKey"],
            UserToken           = Server.Configuration["UserToken"],
            PayLifetimeInSecond = 60,
            PosKey              = posKey
        };

        /// <summary>
        /// A new desk for each client keeps Cancel, which the server applies to the desk's latest
        /// waiting sale, from touching another test's sale.
        /// </summary>
        private static PaymentClient NewPaymentClient() =>
            new PaymentClient(Logger, Config(new PosClient(Logger, Config()).CreatePost("Касса").PosKey));

        private static void Pay(string saleToken, decimal tips)
        {
            using var http = new HttpClient();
            // The server refuses with 403 unless the sale is still waiting, and
            // EnsureSuccessStatusCode then fails the test.
            http.PostAsJsonAsync(Config().Server + "test/pay", new { sale_token = saleToken, tips }).Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public void CreatedCashDeskIsListed()
        {
            var posClient = new PosClient(Logger, Config());
            var created   = posClient.CreatePost("Касса 7");

            Assert.True(created.IsEnabled);
            Assert.Contains(posClient.GetPosList(), pos => pos.PosKey == created.PosKey && pos.PosName == "Касса 7");
        }

        [Fact]
        public void CreatesPaymentWithItemsAndStaffAndWithCostAlone()
        {
            var client    = NewPaymentClient();
            var items     = new List<OrderItem> { new OrderItem { Title = "Кофе", Amount = 2, Price = 150 } };
            var staff     = new List<Staff> { new Staff { Name = "Анна", Phone = "+79000000001" } };

            foreach (var created in new[] { client.Create(300, items, staff).Data, client.Create(300).Data })
            {
                Assert.Equal(ResponseCode.Ok, created.Code);
                Assert.False(string.IsNullOrEmpty(created.SaleToken));
                Assert.False(string.IsNullOrEmpty(created.QrKey));
                // The server builds the socket address from the request's Host.
                Assert.StartsWith("ws://127.0.0.1:", created.DataSocket.SocketServer);
            }
        }

        [Fact]
        public void ChecksWaitingThenPaidSale()
        {
            var client    = NewPaymentClient();
            var saleToken = client.Create(250).Data.SaleToken;

            var waiting = client.CheckPayment(saleToken).Data;
            Assert.Equal(ResponseCode.Ok, waiting.Code);
            // A waiting sale has result null and no data_pay.
            Assert.Null(waiting.Result);
            Assert.Null(waiting.DataPay);

            Pay(saleToken, 20);

            var paid = client.CheckPayment(saleToken).Data;
            Assert.True(paid.Result);
            Assert.Equal(250, paid.DataPay.Cost);
            // TotalCost is cost plus tips: 250 + 20 = 270.
            Assert.Equal(270, paid.DataPay.TotalCost);
        }

        [Fact]
        public void CancelsLastPayment()
        {
            var client = NewPaymentClient();
            var first  = client.Create(100).Data.SaleToken;
            var last   = client.Create(200).Data.SaleToken;

            // Cancel names no sale, so the latest waiting one, the 200 sale, is cancelled and the
            // 100 sale stays waiting with result null.
            Assert.Equal(ResponseCode.Ok, client.Cancel().Data.Code);
            Assert.False(client.CheckPayment(last).Data.Result);
            Assert.Null(client.CheckPayment(first).Data.Result);
        }

        [Fact]
        public void ReturnsPaidSale()
        {
            var client    = NewPaymentClient();
            var saleToken = client.Create(100).Data.SaleToken;
            Pay(saleToken, 0);

            Assert.Equal(ResponseCode.Ok, client.Return(saleToken).Data.Code);
            // 4 is the server's Returned status.
            Assert.Equal(4, client.CheckPayment(saleToken).Data.Status);
        }

        [Fact]
        public void ListsStaff()
        {
            // Content is the raw JSON array, read here with Newtonsoft.
            var staff = JsonConvert.DeserializeObject<List<Staff>>(new StaffClient.StaffClient(Logger, Config()).GetStaff().Content);

            Assert.Equal(Server.Configuration.GetSection("Staff").GetChildren().Select(item => item["Phone"]), staff.Select(item => item.Phone));
        }

        [Fact]
        public async Task PaymentWaitingHandsOnPaidAndCancelledResults()
        {
            var client = NewPaymentClient();

            // Both rounds share one desk; by the second round the first sale is already paid, so
            // Cancel reaches only the new one.
            foreach (var paid in new[] { true, false })
            {
                var created  = client.Create(100).Data;
                var socket   = new YandexPayWebSocketClient(Logger);
                OnPayCallbackResponce handed = null;
                var waiting  = socket.PaymentWaiting(created.DataSocket.SocketServer, created.SaleToken, result => handed = result);

                if (paid)
                {
                    Pay(created.SaleToken, 5);
                }
                else
                {
                    client.Cancel();
                }

                // The asserts below assume the callback has run by the time the wait ends.
                await waiting.WaitAsync(TimeSpan.FromSeconds(10));

                Assert.Equal(created.SaleToken, handed.SaleToken);
                Assert.Equal(paid, handed.Result);
                // A paid sale gives 100 + 5 = 105; a cancelled sale has no data_pay, so the value
                // falls back to 0.
                Assert.Equal(paid ? 105 : 0, handed.DataPay?.TotalCost ?? 0);
                Assert.True(RxWebSocketEvent.IsDisconnectedEvent.Value);
            }
        }

        [Fact]
        public async Task CloseConnectionEndsWaitWithoutCallback()
        {
            var created = NewPaymentClient().Create(100).Data;
            var socket  = new YandexPayWebSocketClient(Logger);
            var handed  = false;
            var waiting = socket.PaymentWaiting(created.DataSocket.SocketServer, created.SaleToken, _ => handed = true);

            // The delay gives the connection time to open before the flag is read.
            await Task.Delay(500);
            Assert.False(RxWebSocketEvent.IsDisconnectedEvent.Value);

            // Nothing pays or cancels this sale, so only CloseConnection can end the wait.
            socket.CloseConnection();
            await waiting.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.False(handed);
            Assert.True(RxWebSocketEvent.IsDisconnectedEvent.Value);
        }

        [Fact]
        public async Task PaymentWaitingReadsReplyOfSeveralFramesAndClosesAfterFailure()
        {
            // Its /socket route reads one message and sends a JSON reply as a 2500-byte frame
            // followed by the rest, so the client must join the frames to parse it.
            var server = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            server.UseWebSockets();
            server.Map("/socket", async context =>
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                await socket.ReceiveAsync(new byte[4096], default);
                var reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { sale_token = new string('a', 3000), result = true }));
                await socket.SendAsync(reply.AsMemory(0, 2500), WebSocketMessageType.Text, false, default);
                await socket.SendAsync(reply.AsMemory(2500), WebSocketMessageType.Text, true, default);
            });
            await server.StartAsync();
            var socketServer = server.Urls.First().Replace("http", "ws");

            OnPayCallbackResponce handed = null;
            await new YandexPayWebSocketClient(Logger).PaymentWaiting(socketServer + "/socket", "sale", result => handed = result);
            Assert.Equal(3000, handed.SaleToken.Length);

            // /missing has no route, so the connection fails; the wait must still end with the
            // disconnected flag set.
            await new YandexPayWebSocketClient(Logger).PaymentWaiting(socketServer + "/missing", "sale", _ => { });
            Assert.True(RxWebSocketEvent.IsDisconnectedEvent.Value);
            await server.StopAsync();
        }

        [Fact]
        public void WrongApiKeyReachesCaller()
        {
            // The server answers a wrong key with 401 and CodeError 401 on every /api/s1 path,
            // which the client must report as InvalidKey.
            var posClient = new PosClient(Logger, Config(apiKey: "wrong"));

            Assert.Equal(ResponseCodeError.InvalidKey, new PaymentClient(Logger, Config(apiKey: "wrong")).Create(100).Data.CodeError);
            Assert.Empty(posClient.GetPosList());
        }

        [Fact]
        public void InvalidRequestsReachCaller()
        {
            // The server refuses an empty name with 403, and CreatePost then gives null.
            Assert.Null(new PosClient(Logger, Config()).CreatePost(""));
            // The key unknown belongs to no desk on the server, which answers with CodeError 411,
            // read as NotFoundPos.
            Assert.Equal(ResponseCodeError.NotFoundPos, new PaymentClient(Logger, Config("unknown")).Create(100).Data.CodeError);
        }
    }
}
