namespace Clients.ZendeNix.Enums
{
    /// <summary>
    /// Error is 0, so a response with no "code" key deserializes as Error.
    /// </summary>
    public enum ResponseCode
    {
        Error = 0, // Ошибка
        Ok = 1 // Успешно
    }
    /// <summary>
    /// These values are the server's numeric codes and are matched by number, so keep them even
    /// though they are out of order. A missing key yields None (0).
    /// </summary>
    public enum ResponseCodeError
    {
        /// <summary>
        /// Значение отсутствует т.к. ошибка не произошла
        /// </summary>
        None = 0,

        /// <summary>
        /// Операция не найдена или просрочена
        /// </summary>
        OperationNotFound = 101,

        /// <summary>
        /// Операция устарела
        /// </summary>
        OperationDeprecated = 102,

        /// <summary>
        /// Неверный ключ
        /// </summary>
        InvalidKey = 401,

        /// <summary>
        /// Филиал не найден, не указан
        /// </summary>
        BranchNotFound = 402,

        /// <summary>
        /// Неверные параметры запроса
        /// </summary>
        InvalidRequestParameters = 403,

        /// <summary>
        /// Операция в стадии возврата
        /// </summary>
        OperationInReturnStatus = 103,

        /// <summary>
        /// Филиал не найден, не указан
        /// </summary>
        NotFoundPos = 411,

        /// <summary>
        /// Превышен лимит создания филиалов для сети
        /// может быть возвращен только при методе /account/create
        /// </summary>
        PosCreationLimitExceeded = 412
    }   
}
