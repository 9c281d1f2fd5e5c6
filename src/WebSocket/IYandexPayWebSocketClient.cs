/*
 * Contract for waiting on one payment result over a socket, and for closing that connection before
 * the wait ends.
 */
using Clients.ZendeNix.Models;
using System;
using System.Threading.Tasks;

namespace Clients.ZendeNix.WebSocket
{
    public interface IYandexPayWebSocketClient
    {
        Task PaymentWaiting(string socketServer, string saleToken, Action<OnPayCallbackResponce?> callback);
        void CloseConnection();
    }
}
