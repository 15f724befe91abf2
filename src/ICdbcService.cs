/*
 * Declares the WCF contracts that the service exposes. ICdbcService lists the database operations
 * that CdbcService implements. Apart from CurrentServiceConfig, each one takes a request payload
 * plus two ref byte arrays that travel to the server and back, and it returns a success flag.
 * IHelpPage is a separate contract with a single catch-all operation.
 */
using CdbcServiceUtils;
using CdbcServiceUtils.Utils;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cdbc.Service.Common;

namespace Cdbc.Service
{
    [ServiceContract]
    public interface ICdbcService
    {
        [OperationContract]
        ServiceConfig CurrentServiceConfig(string ClientVersion);
        [OperationContract]
        bool Connection_Open(Byte[] info, ref Byte[] byteConn, ref Byte[] exception);
        [OperationContract]
        bool DataAdapter_MultiFill(Byte[] info, ref Byte[] adapter, ref Byte[] exception);
        [OperationContract]
        bool DataAdapter_Fill(Byte[] info, ref Byte[] adapter, ref Byte[] exception);
        [OperationContract]
        bool DataAdapter_FillSchema(Byte[] info, ref Byte[] adapter, ref Byte[] exception);
        [OperationContract]
        bool DataAdapter_Update(Byte[] info, ref Byte[] adapter, ref Byte[] exception);
        [OperationContract]
        bool CommandBuilder_GetCommand(Byte[] info, ref Byte[] byteCmdBuilder, ref Byte[] exception);
        [OperationContract]
        bool CommandBuilder_DeriveParameters(Byte[] info, ref Byte[] byteCmdBuilder, ref Byte[] exception);
        [OperationContract]
        bool Command_ExecuteNonQuery(Byte[] info, ref Byte[] command, ref Byte[] exception);
        [OperationContract]
        bool Command_ExecuteScalar(Byte[] info, ref Byte[] command, ref Byte[] exception);
        [OperationContract]
        bool Command_ExecuteDbDataReader(Byte[] info, ref Byte[] command, ref Byte[] exception);
        [OperationContract]
        bool CommandCollection_ExecuteMultiQuery(Byte[] info, ref Byte[] byteCommand, ref Byte[] exception);
    }

    [ServiceContract]
    public interface IHelpPage
    {
        /// <summary>
        /// With Action and ReplyAction set to "*", Index receives every message on its endpoint
        /// whatever its action, and it may reply with any action. It works on the raw Message
        /// instead of typed parameters.
        /// </summary>
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message Index();
    }
}
