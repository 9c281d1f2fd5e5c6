// A stand-in for the ZendeNix (Yandex Pay) payment server, which can't be had here: it lets the
// library's clients run against it. It keeps cash desks and operations in memory and never pays
// by itself: only the test's own call, POST test/pay, makes an operation paid.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Clients.ZendeNix.Stubs;

ZendeNixServer.Build(args).Run();

namespace Clients.ZendeNix.Stubs
{
    public static class ZendeNixServer
    {
        // Статусы операции в ответах заглушки
        private const int Waiting   = 0;
        private const int Paid      = 1;
        private const int Cancelled = 2;
        private const int Expired   = 3;
        private const int Returned  = 4;

        private class Operation
        {
            public string SaleToken { get; init; }
            public string PosKey { get; init; }
            public decimal Cost { get; init; }
            public JsonNode? Items { get; init; }
            public JsonNode? Staff { get; init; }
            public DateTime End { get; init; }
            public int Status { get; set; }
            public JsonObject? DataPay { get; set; }
            public TaskCompletionSource Left { get; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);

            var app        = builder.Build();
            var apiKey     = app.Configuration["ApiKey"];
            var userToken  = app.Configuration["UserToken"];
            var desks      = new List<(string Name, string Key)>();
            var operations = new List<Operation>();

            app.UseWebSockets();

            app.Use(async (context, next) =>
            {
                if ((context.Request.Path.StartsWithSegments("/api/s1") || context.Request.Path.StartsWithSegments("/operation"))
                    && (context.Request.Headers["api-key"] != apiKey || context.Request.Headers["user-token"] != userToken))
                {
                    await Fail(401, 401, "invalid api-key or user-token").ExecuteAsync(context);
                    return;
                }

                await next(context);
            });

            Operation? Find(string? saleToken)
            {
                lock (operations)
                {
                    return operations.FirstOrDefault(operation => operation.SaleToken == saleToken);
                }
            }

            app.MapPost("/api/s1/account/create", (JsonObject body) =>
            {
                var name = (string?)body["name"];

                if (string.IsNullOrEmpty(name))
                {
                    return Fail(403, 403, "name is empty");
                }

                var key = Guid.NewGuid().ToString("N");

                lock (desks)
                {
                    desks.Add((name, key));
                }

                return Results.Json(new { name, key, active = true });
            });

            app.MapGet("/api/s1/accounts", () =>
            {
                lock (desks)
                {
                    return Results.Json(desks.Select(desk => new { name = desk.Name, key = desk.Key, active = true }).ToList());
                }
            });

            app.MapGet("/api/s1/staff", () =>
                Results.Json(app.Configuration.GetSection("Staff").GetChildren().Select(staff => new { name = staff["Name"], phone = staff["Phone"] })));

            app.MapPost("/api/s1/operation/create", (JsonObject body, HttpRequest request) =>
            {
                var key  = (string?)body["key"];
                var cost = (decimal?)body["cost"] ?? 0;

                lock (desks)
                {
                    if (!desks.Any(desk => desk.Key == key))
                    {
                        return Fail(404, 411, "cash desk not found");
                    }
                }

                if (cost <= 0)
                {
                    return Fail(403, 403, "cost must be above 0");
                }

                var operation = new Operation
                {
                    SaleToken = Guid.NewGuid().ToString("N"),
                    PosKey    = key,
                    Cost      = cost,
                    Items     = body["items"]?.DeepClone(),
                    Staff     = body["staff"]?.DeepClone(),
                    End       = DateTime.UtcNow.AddSeconds((int?)body["duration"] ?? 0)
                };

                lock (operations)
                {
                    operations.Add(operation);
                }

                return Results.Json(new
                {
                    code        = 1,
                    sale_token  = operation.SaleToken,
                    qrKey       = Random.Shared.NextInt64(1_000_000_000_000, 9_999_999_999_999).ToString(),
                    data_socket = new { socket_server = $"ws://{request.Host}/socket" }
                });
            });

            app.MapPost("/api/s1/operation/cancel", (JsonObject body) =>
            {
                Operation? operation;

                lock (operations)
                {
                    operation = operations.LastOrDefault(item => item.PosKey == (string?)body["key"] && StatusOf(item) == Waiting);
                }

                if (operation == null || !Leave(operation, Cancelled))
                {
                    return Fail(404, 101, "no waiting operation");
                }

                return Results.Json(new { code = 1 });
            });

            app.MapPost("/api/s1/operation/return", (JsonObject body) =>
            {
                var operation = Find((string?)body["sale_token"]);

                if (operation == null)
                {
                    return Fail(404, 101, "operation not found");
                }

                lock (operation)
                {
                    if (operation.Status == Returned)
                    {
                        return Fail(409, 103, "operation already returned");
                    }

                    if (operation.Status != Paid)
                    {
                        return Fail(403, 403, "operation is not paid");
                    }

                    operation.Status = Returned;
                }

                return Results.Json(new { code = 1 });
            });

            app.MapGet("/operation/result", (HttpRequest request) =>
            {
                var operation = Find(request.Query["sale_token"]);

                if (operation == null)
                {
                    return Fail(404, 101, "operation not found");
                }

                var result = Result(operation);
                result["code"] = 1;

                return Results.Json(result);
            });

            app.MapPost("/test/pay", (JsonObject body) =>
            {
                var operation = Find((string?)body["sale_token"]);

                if (operation == null)
                {
                    return Fail(404, 101, "operation not found");
                }

                var tips = (decimal?)body["tips"] ?? 0;

                lock (operation)
                {
                    if (StatusOf(operation) != Waiting)
                    {
                        return Fail(403, 403, "operation is not waiting");
                    }

                    operation.DataPay = new JsonObject
                    {
                        ["start_cost"]      = operation.Cost,
                        ["cost"]            = operation.Cost,
                        ["tips"]            = tips,
                        ["cashback_spend"]  = 0,
                        ["cashback_client"] = 0,
                        ["eqv"]             = 0,
                        ["total_cost"]      = operation.Cost + tips
                    };

                    Leave(operation, Paid);
                }

                return Results.Json(new { code = 1 });
            });

            app.Map("/socket", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }

                var aborted = context.RequestAborted;

                try
                {
                    using var socket = await context.WebSockets.AcceptWebSocketAsync();
                    var buffer       = new byte[4096];
                    var received     = await socket.ReceiveAsync(buffer, aborted);
                    var operation    = Find((string?)JsonNode.Parse(buffer.AsSpan(0, received.Count))?["sale_token"]);

                    if (operation == null)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "operation not found", aborted);
                        return;
                    }

                    while (StatusOf(operation) == Waiting)
                    {
                        var left = operation.End - DateTime.UtcNow;
                        await Task.WhenAny(operation.Left.Task, Task.Delay(left > TimeSpan.Zero ? left : TimeSpan.Zero, aborted));
                        aborted.ThrowIfCancellationRequested();
                    }

                    await socket.SendAsync(Encoding.UTF8.GetBytes(Result(operation).ToJsonString()), WebSocketMessageType.Text, true, aborted);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", aborted);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is WebSocketException)
                {
                    // Клиент закрыл соединение, не дождавшись ответа
                }
            });

            return app;
        }

        private static IResult Fail(int statusCode, int codeError, string error) =>
            Results.Json(new { code = 0, CodeError = codeError, error }, statusCode: statusCode);

        private static int StatusOf(Operation operation)
        {
            lock (operation)
            {
                if (operation.Status == Waiting && DateTime.UtcNow >= operation.End)
                {
                    Leave(operation, Expired);
                }

                return operation.Status;
            }
        }

        private static bool Leave(Operation operation, int to)
        {
            lock (operation)
            {
                if (operation.Status != Waiting)
                {
                    return false;
                }

                operation.Status = to;
                operation.Left.TrySetResult();

                return true;
            }
        }

        private static JsonObject Result(Operation operation)
        {
            var status = StatusOf(operation);

            return new JsonObject
            {
                ["sale_token"] = operation.SaleToken,
                ["result"]     = status == Waiting ? null : status == Paid || status == Returned,
                ["status"]     = status,
                ["data_pay"]   = operation.DataPay?.DeepClone()
            };
        }
    }
}
