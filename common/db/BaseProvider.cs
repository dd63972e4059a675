/*
 * Abstract SQL provider: a subclass for each dialect supplies connections, commands, data adapters
 * and parameter binding. It also supplies the SQL fragments its dialect needs for quoting, casts,
 * concatenation, null substitution, top and paged selects, and listing tables and views. The one
 * concrete method, ExecFirstColumn, chains these calls in order: get a connection, create a
 * command on it, rewrite the text for the dialect, fill a table through the adapter, then read
 * column 0 of each row. ConnectionString is held here, and nothing in this class reads it.
 */
using System;
using System.Data;
using System.Data.Common;
using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    /// <summary>
    /// A SQL database: its connections and commands, and the SQL text of its dialect.
    /// </summary>
    public abstract class BaseProvider
    {
        public string ConnectionString { get; set; }

        public abstract ZmConnection GetConnection();
        public abstract DbCommand CreateCommand(ZmConnection connection);
        public abstract DbDataAdapter CreateDbDataAdapter(DbCommand cmd);
        public abstract void AddCmdParam(DbCommand cmd, ZmSqlParam parm, Object val);
        public abstract String ProcessCommandText(String sql);
        public abstract char GetParameterTag();
        public abstract String getProviderName();
        public abstract String SqlGetInsertIncreaseId();
        public abstract String QuoteName(String Name);
        public abstract String SqlCastVarchar(String field, int len);
        public abstract String SqlConcat(params String[] fields);
        public abstract String SqlIsNull(String field, String nullValue);
        public abstract String SqlSelect(String Tables, String wheres, String orderbys, params String[] fields);
        public abstract String SqlSelectTop(int top, String Tables, String wheres, String orderbys, params String[] fields);
        public abstract String SqlSelectStartLimit(int start, int count, String Tables, String wheres, String orderbys, params String[] fields);
        public abstract String SqlSelectAs();
        public abstract bool IsNameUpperCase();
        public abstract bool IsSysColumn(String colName);
        public abstract ZmStringList GetAllTables();
        public abstract ZmStringList GetAllViews();

        /// <summary>
        /// Runs the SQL and gives the first column of every row as text.
        /// </summary>
        public ZmStringList ExecFirstColumn(String sql)
        {
            ZmConnection connection = GetConnection();
            // Disposing the DbConnection at the end of the block closes it, even when filling
            // throws.
            using (connection.Connection)
            {
                DbCommand cmd = CreateCommand(connection);
                // Every SQL text goes through the dialect's rewrite before it runs.
                cmd.CommandText = ProcessCommandText(sql);
                DataTable table = new DataTable();
                // Fill opens a closed connection itself and restores it to closed afterwards, so
                // the connection need not be open beforehand.
                CreateDbDataAdapter(cmd).Fill(table);
                ZmStringList list = new ZmStringList();
                foreach (DataRow row in table.Rows)
                {
                    // A database NULL becomes an empty string, because Convert.ToString gives ""
                    // for DBNull.
                    list.Add(Convert.ToString(row[0]));
                }
                // A query with no rows gives an empty list, not null.
                return list;
            }
        }
    }
}
