/*
 * End-to-end tests that start the service on a local HTTP endpoint and call it through a WCF
 * channel against an ODBC database. Call serializes the payload and checks the success flag. On
 * failure it also checks that a serialized Exception came back, and it then returns the
 * deserialized data. Static initializers run in textual order, so Table recreates table t with ids
 * 1 and 2 once before any test body. All tests share that table, so each one's changes are visible
 * to the others.
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using Cdbc.Service;
using CdbcServiceUtils;
using CdbcServiceUtils.Utils;
using Xunit;

public class ServiceTests
{
    delegate bool Operation(byte[] info, ref byte[] data, ref byte[] exception);

    static readonly ICdbcService Client = new ChannelFactory<ICdbcService>(new BasicHttpBinding(), Host.Start("http://127.0.0.1:8090/CdbcService.svc").Description.Endpoints[0].Address).CreateChannel();
    static readonly byte[] Connection = ServiceUtils.Serialize(new CdbcConnection { ProviderName = "System.Data.Odbc", ConnectionString = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Database=cdbc;Uid=cdbc;Pwd=cdbc" });
    /// <summary>
    /// The positional parameters bind 1 and 2 to the two "?" markers in order.
    /// </summary>
    static readonly CdbcCommand[] Table = Call(Client.CommandCollection_ExecuteMultiQuery, new[] { Command("DROP TABLE IF EXISTS t; CREATE TABLE t (id int PRIMARY KEY, name text); INSERT INTO t VALUES (?, 'a'), (?, 'b')", 1, 2) });

    static T Call<T>(Operation operation, T value, bool success = true)
    {
        byte[] data = ServiceUtils.Serialize(value), exception = null;
        Assert.Equal(success, operation(Connection, ref data, ref exception));
        Assert.True(success || ServiceUtils.Deserialize(exception) is Exception);
        return (T)ServiceUtils.Deserialize(data);
    }

    static CdbcCommand Command(string text, params object[] values)
    {
        return new CdbcCommand { CommandText = text, Parameters = values.Select(v => new CdbcParameter { Value = v }).ToList() };
    }

    [Fact]
    public void VersionIsCheckedAndConnectionOpens()
    {
        // Calling with an empty string returns the service version, which then passes the check.
        Assert.True(Client.CurrentServiceConfig(Client.CurrentServiceConfig("").ServiceVersion).isSupportedClientVersion);
        Assert.False(Client.CurrentServiceConfig("0").isSupportedClientVersion);
        Assert.NotEmpty(Call(Client.Connection_Open, new CdbcConnection()).ServerVersion);
    }

    [Fact]
    public void CommandsRunAndMultiQueryRollsBack()
    {
        Assert.Equal(1, Call(Client.Command_ExecuteNonQuery, Command("UPDATE t SET name = ? WHERE id = ?", "c", 2)).Result);
        // The missing table makes the second command fail, so the first update to 'x' is rolled
        // back and the scalar below still reads 'c'.
        Call(Client.CommandCollection_ExecuteMultiQuery, new[] { Command("UPDATE t SET name = 'x'"), Command("DELETE FROM missing") }, false);
        Assert.Equal("c", Call(Client.Command_ExecuteScalar, Command("SELECT name FROM t WHERE id = 2")).Result);
        Assert.Equal(2, Call(Client.Command_ExecuteDbDataReader, Command("SELECT 1; SELECT 2")).DataSet.Tables.Count);
    }

    [Fact]
    public void AdaptersAndCommandBuilder()
    {
        CdbcCommand select = Call(Client.DataAdapter_MultiFill, new[] { Command("SELECT * FROM t WHERE id = 1") })[0];
        // The deletion is only marked in the DataSet; Update then issues one DELETE, leaving only
        // id 2 for the Single check below.
        select.DataSet.Tables[0].Rows[0].Delete();
        Assert.Equal(1, Call(Client.DataAdapter_Update, select).Result);
        Assert.Single(Call(Client.DataAdapter_Fill, Command("SELECT * FROM t")).DataSet.Tables[0].Rows);
        Assert.Single(Call(Client.DataAdapter_FillSchema, select).DataSet.Tables[0].PrimaryKey);
        Assert.StartsWith("INSERT", ((string[])Call(Client.CommandBuilder_GetCommand, select).Result)[0]);
        select = new CdbcCommand { CommandText = "make_date", CommandType = CommandType.StoredProcedure };
        Assert.Equal("day", Call(Client.CommandBuilder_DeriveParameters, select).Parameters[3].ParameterName);
    }
}
