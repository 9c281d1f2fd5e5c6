using Newtonsoft.Json;

namespace Clients.ZendeNix.Models
{
    /// <summary>
    /// The SaleToken from this response is what Return, CheckPayment and the websocket wait take.
    /// </summary>
    public class CreateResponse:ResponseBase
    {
        /// <summary>
        /// Строковое представление кода карты для оплаты с картой
        /// в приложении
        /// </summary>
        [JsonProperty("qrKey")]
        public string QrKey { get; set; }

        /// <summary>
        /// Токен для отслеживания оплаты и других действий
        /// </summary>
        [JsonProperty("sale_token")]
        public string SaleToken { get; set; }

        [JsonProperty("data_socket")]
        public SocketData DataSocket { get; set; }
    }
}
