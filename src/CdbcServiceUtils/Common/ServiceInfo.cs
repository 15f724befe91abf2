/*
 * Accepts a client only when its version string exactly matches this assembly's four-part version,
 * which is also returned by ref.
 */
using System.Reflection;

namespace CdbcServiceUtils.Common
{
    public static class ServiceInfo
    {
        public static bool isSupportedClientVersion(string ClientVersion, ref string ServiceVersion)
        {
            ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            return ClientVersion == ServiceVersion;
        }
    }
}
