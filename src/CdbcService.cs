/*
 * Implements a WCF service that runs database operations for remote clients over opaque byte-array
 * payloads. CurrentServiceConfig answers a version handshake. Every other operation follows one
 * pattern. It first builds an AccessInfo for the current call through GetClientInfo, holding the
 * caller's address and the site's physical root. It then hands that record, the request bytes and
 * both ref buffers to the matching static ServiceUtils method and returns its bool unchanged. No
 * state is kept on the instance between calls.
 */
using CdbcServiceUtils;
using CdbcServiceUtils.Common;
using CdbcServiceUtils.Utils;
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;
using System.Web.Hosting;
using Cdbc.Service.Common;

namespace Cdbc.Service
{
    /// <summary>
    /// With AddressFilterMode.Any the dispatcher accepts messages whatever their To address is, so
    /// requests that arrive under another host name or through a proxy still reach these
    /// operations.
    /// </summary>
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    public class CdbcService : ICdbcService
    {
        public ServiceConfig CurrentServiceConfig(string ClientVersion)
        {
            // A ref argument must be definitely assigned first, so the version string starts empty
            // and isSupportedClientVersion writes the real value into it.
            string ServiceVersion = "";

            ServiceConfig config = new ServiceConfig();
            
            config.isSupportedClientVersion = CdbcServiceUtils.Common.ServiceInfo.isSupportedClientVersion(ClientVersion, ref ServiceVersion);
            config.ServiceVersion = ServiceVersion;
            // The server clock is taken in UTC at the moment of the call.
            config.ServerUtcNow = DateTime.UtcNow;

            return config;
        }
        /// <summary>
        /// In this and the following operations, info is the request payload and the middle ref
        /// buffer carries the serialized object both to and from the server. The exception buffer
        /// receives any serialized error, and the returned bool is passed through from ServiceUtils
        /// as is.
        /// </summary>
        public bool Connection_Open(Byte[] info, ref Byte[] byteConn, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.Connection_Open(this.GetClientInfo(), info, ref byteConn, ref exception);
        }
        public bool DataAdapter_MultiFill(Byte[] info, ref Byte[] adapter, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.DataAdapter_MultiFill(this.GetClientInfo(), info, ref adapter, ref exception);
        }
        public bool DataAdapter_Fill(Byte[] info, ref Byte[] adapter, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.DataAdapter_Fill(this.GetClientInfo(), info, ref adapter, ref exception);
        }
        public bool DataAdapter_FillSchema(Byte[] info, ref Byte[] adapter, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.DataAdapter_FillSchema(this.GetClientInfo(), info, ref adapter, ref exception);
        }
        public bool DataAdapter_Update(Byte[] info, ref Byte[] adapter, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.DataAdapter_Update(this.GetClientInfo(), info, ref adapter, ref exception);
        }
        public bool CommandBuilder_GetCommand(Byte[] info, ref Byte[] byteCmdBuilder, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.CommandBuilder_GetCommand(this.GetClientInfo(), info, ref byteCmdBuilder, ref exception);
        }
        public bool CommandBuilder_DeriveParameters(Byte[] info, ref Byte[] byteCmdBuilder, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.CommandBuilder_DeriveParameters(this.GetClientInfo(), info, ref byteCmdBuilder, ref exception);
        }
        public bool Command_ExecuteNonQuery(Byte[] info, ref Byte[] command, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.Command_ExecuteNonQuery(this.GetClientInfo(), info, ref command, ref exception);
        }
        public bool Command_ExecuteScalar(Byte[] info, ref Byte[] command, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.Command_ExecuteScalar(this.GetClientInfo(), info, ref command, ref exception);
        }
        public bool Command_ExecuteDbDataReader(Byte[] info, ref Byte[] command, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.Command_ExecuteDbDataReader(this.GetClientInfo(), info, ref command, ref exception);
        }
        public bool CommandCollection_ExecuteMultiQuery(Byte[] info, ref Byte[] byteCommand, ref Byte[] exception)
        {
            return CdbcServiceUtils.Utils.ServiceUtils.CommandCollection_ExecuteMultiQuery(this.GetClientInfo(), info, ref byteCommand, ref exception);
        }
        
        /// <summary>
        /// This reads OperationContext.Current, so it only works while a service operation is being
        /// dispatched.
        /// </summary>
        private AccessInfo GetClientInfo() 
        {
            AccessInfo info = new AccessInfo();
            
            MessageProperties messageProperties = OperationContext.Current.IncomingMessageProperties;
            
            if (messageProperties.Keys.Contains(HttpRequestMessageProperty.Name) == true)
            {
                HttpRequestMessageProperty reqproperty = messageProperties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                // The X-Forwarded-For header is used only when the direct peer is a loopback
                // address, meaning a proxy on the same machine relayed the request.
                // IPAddress.Parse throws if the peer address cannot be parsed.
                if (reqproperty != null && reqproperty.Headers["X-Forwarded-For"] != null && IPAddress.IsLoopback(IPAddress.Parse((messageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty).Address)))
                {
                    // The last comma-separated entry is taken, which is the one the nearest proxy
                    // appended. For example, "A, B" yields "B".
                    info.IpAddress = reqproperty.Headers["X-Forwarded-For"].Split(',').Last().Trim();
                }
            }

            // This falls back to the socket peer when there was no HTTP property or header, when
            // the peer was not loopback, or when the last header entry was blank.
            if (String.IsNullOrEmpty(info.IpAddress) == true)
            {
                RemoteEndpointMessageProperty endpointproperty = messageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                info.IpAddress = endpointproperty.Address;
            }

            // MapPath("~") resolves the application's root to its physical directory on the
            // server.
            info.ServicePhysicalBaseDirectory = HostingEnvironment.MapPath("~");

            return info;
        }
    }
}
