/*
 * Checks that a log entry formats as a day-first timestamp, its type and its text, joined by
 * vertical bars.
 */
using System;
using Xunit;

namespace FenvoLio.Core.Tests
{
    public class LogTypeTests
    {
        [Fact]
        public void ToString_GivesDayFirstTimestampTypeAndText()
        {
            var log = new LogType { Data = new DateTime(2024, 3, 5, 14, 7, 9), Type = "Info", Texto = "Arquivo importado" };
            Assert.Equal("05-03-2024 14:07:09 | Info | Arquivo importado", log.ToString());
        }
    }
}
