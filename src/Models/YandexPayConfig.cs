namespace Clients.ZendeNix.Models
{
    /// <summary>
    /// Server must be an absolute URI, because each client constructor calls new Uri(Server) and
    /// throws otherwise.
    /// </summary>
    public class YandexPayConfig
    {
        /// <summary>
        /// Ключ для обращения к систем 
        /// </summary>
        public string ApiKey { get; set; }     

        /// <summary>
        /// Адрес сервера сервиса Yandex - Pay
        /// </summary>
        public string Server { get; set; }       
        
        /// <summary>
        /// токен доступа, тот, что ты будещ получать при авторизации
        /// </summary>
        public string UserToken { get; set; }

        /// <summary>
        /// Sent as "duration" when a payment is created.
        /// </summary>
        public int PayLifetimeInSecond { get; set; }

        public string PosKey { get; set; }
    }
}
