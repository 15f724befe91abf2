/*
 * Runs database work on behalf of remote callers. Each public operation receives a serialized
 * CdbcConnection in info and a serialized payload in data, then hands a lambda to Run. Run opens a
 * provider connection, deserializes data into the expected type, and lets the lambda write results
 * into that object. It then serializes the object back into data. On any exception it serializes
 * the exception into exception and returns false, leaving data as sent. Commands are rebuilt on
 * every call by CreateCommand, and adapter-based operations get a command builder from
 * CreateBuilder.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using CdbcServiceUtils.Common;

namespace CdbcServiceUtils.Utils
{
    public static class ServiceUtils
    {
        /// <summary>
        /// Deserialize reverses this, so both sides must share these [Serializable] types.
        /// </summary>
        public static Byte[] Serialize(object value)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, value);
            return stream.ToArray();
        }

        public static object Deserialize(Byte[] data)
        {
            return new BinaryFormatter().Deserialize(new MemoryStream(data));
        }

        /// <summary>
        /// The connection comes from info, so data only needs to be a CdbcConnection whose
        /// ServerVersion is filled in.
        /// </summary>
        public static bool Connection_Open(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcConnection>(info, ref data, ref exception, (factory, conn, cdbcConn) => cdbcConn.ServerVersion = conn.ServerVersion);

        public static bool Command_ExecuteNonQuery(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) => cmd.Result = CreateCommand(conn, cmd).ExecuteNonQuery());

        public static bool Command_ExecuteScalar(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) => cmd.Result = CreateCommand(conn, cmd).ExecuteScalar());

        public static bool Command_ExecuteDbDataReader(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) =>
        {
            DbDataReader reader = CreateCommand(conn, cmd).ExecuteReader();
            // Load reads one result set, then advances to the next and closes the reader after the
            // last. Each pass therefore adds one table; for example, "SELECT 1; SELECT 2" yields
            // two tables.
            while (reader.IsClosed == false)
            {
                cmd.DataSet.Tables.Add().Load(reader);
            }
        });

        public static bool CommandCollection_ExecuteMultiQuery(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand[]>(info, ref data, ref exception, (factory, conn, cmds) =>
        {
            // If any command throws, Commit is skipped and disposing the transaction rolls it
            // back. Changes from earlier commands are then undone, and Run reports failure.
            using (DbTransaction transaction = conn.BeginTransaction())
            {
                foreach (CdbcCommand cmd in cmds)
                {
                    cmd.Result = CreateCommand(conn, cmd, transaction).ExecuteNonQuery();
                }
                transaction.Commit();
            }
        });

        public static bool DataAdapter_Fill(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) => CreateBuilder(factory, conn, cmd).DataAdapter.Fill(cmd.DataSet));

        /// <summary>
        /// Each command gets its own adapter on the same open connection. A failure on a later
        /// command discards all results, because data is then not rewritten.
        /// </summary>
        public static bool DataAdapter_MultiFill(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand[]>(info, ref data, ref exception, (factory, conn, cmds) => Array.ForEach(cmds, cmd => CreateBuilder(factory, conn, cmd).DataAdapter.Fill(cmd.DataSet)));

        /// <summary>
        /// SchemaType.Source adds table structure such as the primary key without reading rows.
        /// </summary>
        public static bool DataAdapter_FillSchema(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) => CreateBuilder(factory, conn, cmd).DataAdapter.FillSchema(cmd.DataSet, SchemaType.Source));

        /// <summary>
        /// Update sends the DataSet's changed rows through commands the builder derives from the
        /// select text, so that select must return a key column. Result is the number of rows
        /// affected.
        /// </summary>
        public static bool DataAdapter_Update(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) => cmd.Result = CreateBuilder(factory, conn, cmd).DataAdapter.Update(cmd.DataSet));

        public static bool CommandBuilder_GetCommand(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) =>
        {
            DbCommandBuilder builder = CreateBuilder(factory, conn, cmd);
            // The array order is insert, update, delete.
            cmd.Result = new[] { builder.GetInsertCommand().CommandText, builder.GetUpdateCommand().CommandText, builder.GetDeleteCommand().CommandText };
        });

        public static bool CommandBuilder_DeriveParameters(AccessInfo access, Byte[] info, ref Byte[] data, ref Byte[] exception) => Run<CdbcCommand>(info, ref data, ref exception, (factory, conn, cmd) =>
        {
            DbCommand dbCmd = CreateCommand(conn, cmd);
            // DeriveParameters is a static method on provider-specific builders rather than on
            // DbCommandBuilder, so it is located by reflection on the factory's builder type. It
            // fills dbCmd.Parameters from the stored procedure's definition.
            factory.CreateCommandBuilder().GetType().GetMethod("DeriveParameters").Invoke(null, new object[] { dbCmd });
            // Only names and directions are sent back; values are dropped.
            cmd.Parameters = dbCmd.Parameters.Cast<DbParameter>().Select(p => new CdbcParameter { ParameterName = p.ParameterName, Direction = p.Direction }).ToList();
        });

        private static bool Run<T>(Byte[] info, ref Byte[] data, ref Byte[] exception, Action<DbProviderFactory, DbConnection, T> work)
        {
            try
            {
                CdbcConnection cdbcConn = (CdbcConnection)Deserialize(info);
                // ProviderName must name a registered provider, or GetFactory throws and the
                // failure is reported through exception.
                DbProviderFactory factory = DbProviderFactories.GetFactory(cdbcConn.ProviderName);
                using (DbConnection conn = factory.CreateConnection())
                {
                    conn.ConnectionString = cdbcConn.ConnectionString;
                    conn.Open();
                    // The payload is read only after the connection opens. A payload of the wrong
                    // type fails this cast and is reported like any other error.
                    T value = (T)Deserialize(data);
                    work(factory, conn, value);
                    // Replaced only on success; on failure the caller's bytes stay in data.
                    data = Serialize(value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Works only if the exception itself serializes; on success exception is left
                // unchanged.
                exception = Serialize(ex);
                return false;
            }
        }

        private static DbCommand CreateCommand(DbConnection conn, CdbcCommand cmd, DbTransaction transaction = null)
        {
            DbCommand dbCmd = conn.CreateCommand();
            dbCmd.Transaction = transaction;
            dbCmd.CommandText = cmd.CommandText;
            dbCmd.CommandType = cmd.CommandType;
            // Parameters are added in list order, which is what matters for positional markers
            // such as the tests' "?"; names may stay null.
            foreach (CdbcParameter cdbcParam in cmd.Parameters)
            {
                DbParameter param = dbCmd.CreateParameter();
                param.ParameterName = cdbcParam.ParameterName;
                param.Direction = cdbcParam.Direction;
                param.Value = cdbcParam.Value;
                dbCmd.Parameters.Add(param);
            }
            return dbCmd;
        }

        private static DbCommandBuilder CreateBuilder(DbProviderFactory factory, DbConnection conn, CdbcCommand cmd)
        {
            DbCommandBuilder builder = factory.CreateCommandBuilder();
            builder.DataAdapter = factory.CreateDataAdapter();
            // The builder derives insert, update and delete commands from this select.
            builder.DataAdapter.SelectCommand = CreateCommand(conn, cmd);
            return builder;
        }
    }
}
