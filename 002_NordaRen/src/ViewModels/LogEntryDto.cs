/*
 * Carries one log record's time, severity level and message text as settable properties.
 */
using System;

using NordaRen.Common.Models;

namespace NordaRen.ViewModels
{
    internal class LogEntryDto
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; }
    }
}
