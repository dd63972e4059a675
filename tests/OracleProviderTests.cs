/*
 * Tests OracleProvider's table and view listing, parameter binding and generated SQL text, with
 * connection tests run over SQLite database files built by NewDatabase and handed to the provider
 * as its hostname. Parameter tests go through GetConnection, CreateCommand, ProcessCommandText,
 * AddCmdParam and CreateDbDataAdapter in that order on one command. The dialect tests compare
 * strings character for character, so the exact spacing in the expected text is part of what they
 * check.
 */
using System;
using System.Data;
using System.IO;
using com.jalvanix.zmrunlib.appcom.common.db;
using com.jalvanix.zmrunlib.appcom.common.framework;
using Microsoft.Data.Sqlite;
using Xunit;

public class OracleProviderTests
{
    /// <summary>
    /// One instance shared by the text-building tests, which need no connection.
    /// </summary>
    static readonly OracleProvider sql = new OracleProvider();

    /// <summary>A SQLite file with two tables and a view.</summary>
    static string NewDatabase()
    {
        // A fresh file in the temp folder, named by GUID so tests never share a database.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        using var connection = new SqliteConnection("Data Source=" + file);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // Two tables created in the order emp then dept, and a view over emp, so listings can be
        // checked for both order and kind.
        cmd.CommandText = "create table emp(id int, name text); create table dept(id int); create view emp_names as select name from emp;";
        cmd.ExecuteNonQuery();
        return file;
    }

    [Fact]
    public void TestListsTablesOrGivesTheError()
    {
        var ok = OracleProvider.Test(NewDatabase(), "scott", "pw");
        Assert.True(ok.IsStatusOk());
        // Table names come back upper-cased in creation order at the end of MsgContent.
        Assert.EndsWith("EMP,DEPT", ok.MsgContent);
        var error = OracleProvider.Test("/no/such/folder/x.db", "scott", "pw");
        Assert.False(error.IsStatusOk());
        // A file that cannot be opened gives a failed status carrying the SQLite error text.
        Assert.Contains("unable to open", error.MsgContent);
    }

    [Fact]
    public void TablesAndViewsAreListed()
    {
        // Config keys are hostname, username and password.
        var provider = OracleProvider.CreateByConfig(new ZmHash() { { "hostname", NewDatabase() }, { "username", "u" }, { "password", "p" } });
        // The view is listed only by GetAllViews, never among the tables.
        Assert.Equal(new[] { "EMP", "DEPT" }, provider.GetAllTables());
        Assert.Equal(new[] { "EMP_NAMES" }, provider.GetAllViews());
    }

    [Fact]
    public void ParametersAreBoundByTypeSizeAndDirection()
    {
        // Username and password may be left out of the config.
        var provider = OracleProvider.CreateByConfig(new ZmHash() { { "hostname", NewDatabase() } });
        var connection = provider.GetConnection();
        var cmd = provider.CreateCommand(connection);
        // GetConnection returns a wrapper whose Connection is the one the command is bound to.
        Assert.Same(connection.Connection, cmd.Connection);
        // Each @name marker is rewritten to :name, matching GetParameterTag.
        cmd.CommandText = provider.ProcessCommandText("select @num, @text, @none, @result, @exact");
        Assert.Equal("select :num, :text, :none, :result, :exact", cmd.CommandText);
        provider.AddCmdParam(cmd, new ZmSqlParam() { ParamName = "num", DataType = "INT" }, 5);
        // A length of 9000 makes the bound parameter's Size -1, as the check below shows.
        provider.AddCmdParam(cmd, new ZmSqlParam() { ParamName = "text", DataType = "VARCHAR", LenSize = 9000 }, "long");
        // A null value is bound and reads back as DBNull.
        provider.AddCmdParam(cmd, new ZmSqlParam() { ParamName = "none", DataType = "DATE" }, null);
        provider.AddCmdParam(cmd, new ZmSqlParam() { ParamName = "result", DataType = "INT", InOutType = ParameterDirection.Output }, 0);
        // A 19-digit decimal, to check that binding keeps every digit.
        provider.AddCmdParam(cmd, new ZmSqlParam() { ParamName = "exact", DataType = "NUMERIC" }, 0.1234567890123456789m);
        var parameters = ((Oracle.ManagedDataAccess.Client.OracleCommand)cmd).Parameters;
        // Parameters are stored under their names with the colon prefix.
        Assert.Equal(-1, parameters[":text"].Size);
        Assert.Equal(ParameterDirection.Input, parameters[":num"].Direction);
        Assert.Equal(ParameterDirection.Output, parameters[":result"].Direction);

        var table = new DataTable();
        provider.CreateDbDataAdapter(cmd).Fill(table);
        // Int values come back as long, and only the first four columns are compared here.
        Assert.Equal(new object[] { 5L, "long", DBNull.Value, 0L }, table.Rows[0].ItemArray[..4]);
        // The fifth column goes through Convert.ToDecimal, and the full 19 digits must still
        // match.
        Assert.Equal(0.1234567890123456789m, Convert.ToDecimal(table.Rows[0][4]));
    }

    [Fact]
    public void PagingWrapsARowNumQuery()
    {
        // Rows are filtered and sorted before RowNum numbers and caps them.
        Assert.Equal("select a,b from  ( select IT.* ,RowNum  rn  from ( select IT.* from emp IT  where x=1 or y=2 order by  a ) IT where RowNum<=30    )   where  rn>10 ",
            sql.SqlSelectStartLimit(10, 20, "emp", "x=1 or y=2", "a", "a", "b"));
        // In the previous case start 10 and limit 20 give RowNum<=30 and rn>10, rows 11 to 30;
        // here start 0 drops the rn filter, and an alias in the table text replaces IT throughout
        // and ends the query.
        Assert.Equal("select e.a from  ( select e.* ,RowNum  rn  from ( select e.* from emp e ) e where RowNum<=5    )   e ",
            sql.SqlSelectStartLimit(0, 5, "emp e", null, null, "e.a"));
        // A limit of 0 drops both the RowNum cap and the rn filter.
        Assert.Equal("select a from  ( select IT.* ,RowNum  rn  from ( select IT.* from emp IT  where x=1 ) IT   )  ",
            sql.SqlSelectStartLimit(0, 0, "emp", "x=1", null, "a"));
        // SqlSelectTop(n) gives the same text as paging from start 0 with limit n.
        Assert.Equal(sql.SqlSelectStartLimit(0, 3, "emp", "", "", "a"), sql.SqlSelectTop(3, "emp", "", "", "a"));
    }

    [Fact]
    public void DialectTextFollowsOracle()
    {
        // Arguments are table, where, order and then columns; order by is followed by two spaces.
        Assert.Equal("select a,b from t where x=1 order by  a", sql.SqlSelect("t", "x=1", "a", "a", "b"));
        // Null or empty where and order leave their clauses out.
        Assert.Equal("select a from t", sql.SqlSelect("t", null, "", "a"));
        Assert.Equal(" (a || b || c) ", sql.SqlConcat("a", "b", "c"));
        Assert.Equal(" nvl(a,0) ", sql.SqlIsNull("a", "0"));
        Assert.Equal("  cast(a as varchar2(10))  ", sql.SqlCastVarchar("a", 10));
        // Names are left unquoted, and null becomes an empty string.
        Assert.Equal("", sql.QuoteName(null));
        Assert.Equal("name", sql.QuoteName("name"));
        Assert.Equal(" ", sql.SqlSelectAs());
        Assert.Equal(':', sql.GetParameterTag());
        // RN, the name of the row number column paging adds, counts as a system column, and null
        // gives false rather than throwing.
        Assert.True(sql.IsSysColumn("RN"));
        Assert.False(sql.IsSysColumn("name"));
        Assert.False(sql.IsSysColumn(null));
        Assert.True(sql.IsNameUpperCase());
        Assert.Equal("Oracle", sql.getProviderName());
        Assert.Equal(";select last_insert_id();", sql.SqlGetInsertIncreaseId());
        // Text without @ markers passes through unchanged.
        Assert.Equal("select 1", sql.ProcessCommandText("select 1"));
        Assert.IsType<OracleProvider>(OracleProvider.CreateProvider());
    }
}
