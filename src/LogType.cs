/*
 * Holds one log entry and renders it as day-month-year time, type and text separated by pipes.
 */
using System;

namespace FenvoLio.Core
{
    public class LogType
    {
        public DateTime Data { get; set; }
        public string Type { get; set; }
        public string Texto { get; set; }
        public override string ToString()
        {
            return $"{Data.ToString("dd-MM-yyyy HH:mm:ss")} | {Type} | {Texto}";
        }
    }
}
