// A cash desk's round with the library: cash desk, staff, a payment, its status, the wait over the
// web socket and the cancellation. Arguments: server address, api key, user token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Clients.ZendeNix.Models;
using Clients.ZendeNix.Payment;
using Clients.ZendeNix.Pos;
using Clients.ZendeNix.WebSocket;
using Serilog;

// Runs one cash-desk round against the server named by the first argument. It takes the first
// listed cash desk or creates one, and puts that desk's key into the config that every client here
// shares. It then prints the staff, creates a two-item payment, checks its status, starts a
// web-socket wait and cancels the payment, and finally prints what the callback received.
Log.Logger = new LoggerConfiguration().MinimumLevel.Warning().WriteTo.Console().CreateLogger();

var config = new YandexPayConfig
{
    Server              = args.ElementAtOrDefault(0) ?? "http://127.0.0.1:5080/",
    ApiKey              = args.ElementAtOrDefault(1) ?? "stand-in-api-key",
    UserToken           = args.ElementAtOrDefault(2) ?? "stand-in-user-token",
    PayLifetimeInSecond = 120
};

var posClient = new PosClient(Log.Logger, config);
var pos       = posClient.GetPosList().FirstOrDefault() ?? posClient.CreatePost("Касса 1");
config.PosKey = pos.PosKey;
Console.WriteLine($"Cash desk: {pos.PosName} ({pos.PosKey})");

Console.WriteLine($"Staff: {new Clients.ZendeNix.StaffClient.StaffClient(Log.Logger, config).GetStaff().Content}");

var paymentClient = new PaymentClient(Log.Logger, config);
var items         = new List<OrderItem>
{
    new OrderItem { Title = "Капучино", Amount = 2, Price = 180 },
    new OrderItem { Title = "Круассан", Amount = 1, Price = 140 }
};
// Cost is the sum of Amount times Price: 2 × 180 + 1 × 140 = 500.
var created = paymentClient.Create(items.Sum(item => item.Amount * item.Price), items).Data;
Console.WriteLine($"Sale token: {created.SaleToken}, qrKey: {created.QrKey}");

var status = paymentClient.CheckPayment(created.SaleToken).Data;
Console.WriteLine($"Status: {status.Status}, result: {status.Result?.ToString() ?? "waiting"}");

// TrySetResult returns false instead of throwing if the callback fires a second time.
var callback = new TaskCompletionSource<OnPayCallbackResponce?>();
var waiting  = new YandexPayWebSocketClient(Log.Logger)
    .PaymentWaiting(created.DataSocket.SocketServer, created.SaleToken, result => callback.TrySetResult(result));

Console.WriteLine($"Cancel: {paymentClient.Cancel().Data.Code}");

// WaitAsync throws TimeoutException after 30 seconds without a callback, so the socket task is
// then never awaited.
var handed = await callback.Task.WaitAsync(TimeSpan.FromSeconds(30));
await waiting;
Console.WriteLine($"Callback: sale {handed?.SaleToken}, status {handed?.Status}, result {handed?.Result}");
