/*
 * Carries the SentryHandling choice that RestClientExtensions reads to raise failed-response logs
 * to Error.
 */
using Clients.General.Enums;

namespace Clients.General.Settings
{
    public class LoggingSettings
    {
        public HandlingType SentryHandling { get; set; }
    }
}
