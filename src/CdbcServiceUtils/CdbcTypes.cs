/*
 * Serializable carriers that the client and service exchange as byte arrays. One describes the
 * connection, and one describes a command with its parameters, its DataSet and its result.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace CdbcServiceUtils
{
    [Serializable]
    public class CdbcConnection
    {
        public string ProviderName { get; set; }
        public string ConnectionString { get; set; }
        /// <summary>
        /// Left empty by callers; set only by the connection-open operation from the live
        /// connection.
        /// </summary>
        public string ServerVersion { get; set; }
    }

    [Serializable]
    public class CdbcParameter
    {
        public string ParameterName { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public object Value { get; set; }
    }

    [Serializable]
    public class CdbcCommand
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public List<CdbcParameter> Parameters { get; set; } = new List<CdbcParameter>();
        public DataSet DataSet { get; set; } = new DataSet();
        /// <summary>
        /// Holds a row count, a scalar value or a string array, depending on which operation filled
        /// it.
        /// </summary>
        public object Result { get; set; }
    }
}
