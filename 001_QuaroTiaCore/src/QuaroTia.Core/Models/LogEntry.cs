/*
 * Plain log record whose timestamp defaults to local creation time and whose level defaults to
 * "Info".
 */
using System;

namespace QuaroTia.Core.Models
{
    public class LogEntry
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Message { get; set; }
        public string Level { get; set; } = "Info";
        public string Details { get; set; }
    }
}
