/*
 * Holds the reply to a version handshake: support flag, service version and server UTC time.
 */
using System;
using System.Web;

namespace Cdbc.Service.Common
{
    public class ServiceConfig
    {
        public DateTime ServerUtcNow { get; set; }

        public bool isSupportedClientVersion { get; set; }
        public string ServiceVersion { get; set; }
    }
}
