namespace Clients.General.Enums
{
    /// <summary>
    /// Sets the log level of a failed response only; successful ones always log as Information.
    /// </summary>
    public enum HandlingType
    {
        /// <summary>
        /// Без особой обработки
        /// </summary>
        Default = 0,

        /// <summary>
        /// Неудачный ответ пишется в лог как ошибка, чтобы его получил Sentry
        /// </summary>
        ForceSend
    }
}
