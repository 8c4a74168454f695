/*
 * Holds one log record as a business entity: device id, application name, numeric type, message,
 * stack trace, method and timestamp.
 */
using System;

namespace FensaZo.Shared.BL
{
    public class Log : BusinessEntityBase
    {
        public int deviceid { get; set; }
        public string applicationname { get; set; }
        public int type { get; set; }
        public string message { get; set; }
        public string stacktrace { get; set; }
        public string method { get; set; }
        public DateTime timestamp { get; set; }
    }
}
