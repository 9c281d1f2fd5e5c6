/*
 * Waits for a single payment outcome over a WebSocket. PaymentWaiting opens a new connection,
 * sends the sale token as one JSON text message, reads one reply of any length, hands the parsed
 * result to the callback, then closes. The socket, cancellation source and receive buffer live in
 * fields that CloseWebSocketConnection tears down and replaces, so a call to CloseConnection from
 * elsewhere cancels a wait in progress. Connection state is published through RxWebSocketEvent:
 * false when a wait starts, true after each close.
 */
using Clients.ZendeNix.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Clients.ZendeNix.WebSocket
{
    using System.Net.WebSockets;

    public class YandexPayWebSocketClient : IYandexPayWebSocketClient,IDisposable
    {
        /// <summary>
        /// Recreated on every wait; null until the first wait begins.
        /// </summary>
        private ClientWebSocket _webSocketClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared by the connect, send and receive of the current wait. It is canceled and replaced
        /// on each close, because a canceled source cannot be reused.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// 2048-byte receive buffer reused across frames; a longer message is read in several
        /// chunks.
        /// </summary>
        private ArraySegment<byte> _buffer = new ArraySegment<byte>(new byte[2048]);

        public YandexPayWebSocketClient(ILogger logger) => _logger = logger;

        /// <summary>
        /// Disposes only the current socket, which is null if no wait ever started.
        /// </summary>
        public void Dispose()
        {
            _webSocketClient?.Dispose();
            _logger?.Information("[{0}] Disposing websocket client",nameof(YandexPayWebSocketClient));
        }

        /// <summary>
        /// Sets a 5-second keep-alive and then connects. The socket is stored before connecting, so
        /// after a failed connect the close path can still abort it.
        /// </summary>
        private async Task InitWebSocketClient(string url,CancellationToken cancellationToken = default)
        {
            try
            {
                _webSocketClient = new ClientWebSocket { Options = { KeepAliveInterval = TimeSpan.FromSeconds(5) } };
                await _webSocketClient.ConnectAsync(new Uri(url),cancellationToken);
            }
            catch (Exception ex)
            {
                _logger?.Information(ex,"[{0}] Failed to create websocket client: {1}",nameof(YandexPayWebSocketClient), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Serializes the sale-token request to UTF-8 JSON; an error is logged and rethrown to
        /// PaymentWaiting.
        /// </summary>
        private ArraySegment<byte> SerializeMessage(string saleToken)
        {
            try
            {
                var requestPayment = new OnPayCallbackRequest()
                {
                    SaleToken = saleToken
                };

                _logger.Information("[{0}] message to send server:\r\n{@1}", nameof(YandexPayWebSocketClient), requestPayment);

                return new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(requestPayment)));
            }
            catch (Exception ex)
            {
                _logger?.Information(ex, "[{0}] Failed to serialize message: {1}", nameof(YandexPayWebSocketClient), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Decodes the whole assembled reply. The segment comes from MemoryStream.ToArray, so
        /// Offset is 0 and Count is the full length. A parse error is rethrown, which skips the
        /// callback.
        /// </summary>
        private OnPayCallbackResponce? DeserializeMessage(ArraySegment<byte> message)
        {
            try
            {
                var responseServer = JsonConvert.DeserializeObject<OnPayCallbackResponce>(Encoding.UTF8.GetString(message.Array, message.Offset, message.Count));

                _logger?.Information("[{0}] Received message:\r\n{@1}", nameof(YandexPayWebSocketClient), responseServer);

                return responseServer;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "[{0}] Failed to decode message: {1}", nameof(YandexPayWebSocketClient), ex.Message);
                throw;
            }
        }

        public async Task PaymentWaiting(string socketServer,string saleToken,Action<OnPayCallbackResponce?> callback)
        {
            // The source is captured before the wait starts. A close from elsewhere cancels this
            // source and installs a new one in the field, so the catch must test the captured
            // source to learn whether a close already ran.
            var cancellationTokenSource = _cancellationTokenSource;

            try
            {
                RxWebSocketEvent.IsDisconnected(false);

                await InitWebSocketClient(socketServer, _cancellationTokenSource.Token);                

                _logger?.Information("[{0}] status WebSocket connect: {1}",nameof(YandexPayWebSocketClient),_webSocketClient.State);

                // If the socket did not reach Open, nothing is sent and the callback is not
                // called, but the connection is still closed below.
                if (_webSocketClient.State == WebSocketState.Open)
                {
                    await _webSocketClient.SendAsync(SerializeMessage(saleToken), WebSocketMessageType.Text, true, _cancellationTokenSource.Token);
                    using var message = new MemoryStream();
                    WebSocketReceiveResult received;
                    do
                    {
                        // Each read fills at most 2048 bytes. For example, a 5000-byte reply takes
                        // at least three reads, 2048 + 2048 + 904, each appended to the stream
                        // until EndOfMessage.
                        received = await _webSocketClient.ReceiveAsync(_buffer, _cancellationTokenSource.Token);
                        message.Write(_buffer.Array, _buffer.Offset, received.Count);
                    }
                    while (!received.EndOfMessage);

                    // The callback runs only after the full reply has been read and parsed.
                    callback.Invoke(DeserializeMessage(new ArraySegment<byte>(message.ToArray())));
                }

                // This close also cancels the source the wait used and publishes true.
                CloseWebSocketConnection();                
            }
            catch (Exception ex)
            {
                // The exception is logged at Information level and not rethrown, so the returned
                // task completes normally even when the wait fails.
                _logger?.Information(ex,"[{0}] Failed to executing method {1}: {2}",nameof(PaymentWaiting),nameof(PaymentWaiting),ex.Message);

                // A canceled captured source means a close already tore this connection down, so
                // it is not closed again.
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    CloseWebSocketConnection();
                }
            }
        }

        /// <summary>
        /// Cancels first so that a pending send or receive stops, then aborts and disposes the
        /// socket. It then installs a fresh source and buffer for the next wait. If any step fails,
        /// the failure is logged and the steps after it are skipped.
        /// </summary>
        private void CloseWebSocketConnection()
        {
            try
            {
                _cancellationTokenSource?.Cancel();                
                _webSocketClient.Abort();
                _webSocketClient.Dispose();

                _cancellationTokenSource = new CancellationTokenSource();
                _buffer = new ArraySegment<byte>(new byte[2048]);
                RxWebSocketEvent.IsDisconnected(true);

                _logger?.Information("[{0}] WebSocket connection closed.",nameof(YandexPayWebSocketClient));
            }
            catch (Exception ex)
            {
                _logger?.Error(ex,"Error while closing web socket: {Ex}",ex.Message);
            }
        }

        /// <summary>
        /// Public entry to the same close that runs after each wait; it does not check whether a
        /// wait is in progress.
        /// </summary>
        public void CloseConnection()
        {
            CloseWebSocketConnection();
        }
    }
}
