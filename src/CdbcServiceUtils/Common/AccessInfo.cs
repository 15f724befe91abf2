/*
 * Caller's IP address and the service's physical base directory.
 */
namespace CdbcServiceUtils.Common
{
    public class AccessInfo
    {
        public string IpAddress { get; set; }
        public string ServicePhysicalBaseDirectory { get; set; }
    }
}
