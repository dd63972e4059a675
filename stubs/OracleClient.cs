// Stand-in for the Oracle client (Oracle.ManagedDataAccess.Client), which needs an Oracle server
// that can't run here: only the members that OracleProvider calls. It hands the SQL on to SQLite;
// the Data Source names the SQLite database file.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Blob,
        Date,
        Int32,
        Int64,
        Decimal,
        Varchar2,
    }

    public class OracleConnection : SqliteConnection
    {
        /// <summary>User Id and Password are taken and not checked.</summary>
        public OracleConnection(string connectionString)
            : base(new SqliteConnectionStringBuilder()
            {
                DataSource = (string)new DbConnectionStringBuilder() { ConnectionString = connectionString }["Data Source"],
            }.ToString())
        {
        }

        /// <summary>
        /// Once open, Oracle's user_tables and user_views stand over SQLite's own catalogue, names
        /// in upper case as Oracle keeps them.
        /// </summary>
        public override void Open()
        {
            base.Open();
            using var cmd = CreateCommand();
            cmd.CommandText =
                "create temp view if not exists user_tables as select upper(name) TABLE_NAME from main.sqlite_master"
                + " where type = 'table' and name not like 'sqlite%';"
                + "create temp view if not exists user_views as select upper(name) VIEW_NAME from main.sqlite_master"
                + " where type = 'view';";
            cmd.ExecuteNonQuery();
        }
    }

    public class OracleParameter : SqliteParameter
    {
        /// <summary>A size of 0, as Oracle takes it, means none was given: the value is bound whole.</summary>
        public OracleParameter(string name, SqliteType type, int size) : base(name, type)
        {
            if (size != 0)
            {
                Size = size;
            }
        }

        /// <summary>SQLite binds input only; the direction is kept for the caller.</summary>
        public new ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    public class OracleParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        public OracleParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public OracleParameter this[string name] => (OracleParameter)parameters[name];

        public OracleParameter Add(string name, OracleDbType type)
        {
            return Add(name, type, 0);
        }

        public OracleParameter Add(string name, OracleDbType type, int size)
        {
            SqliteType sqliteType = type switch
            {
                OracleDbType.Blob => SqliteType.Blob,
                OracleDbType.Int32 or OracleDbType.Int64 => SqliteType.Integer,
                _ => SqliteType.Text,
            };
            OracleParameter parameter = new OracleParameter(name, sqliteType, size);
            parameters.Add(parameter);
            return parameter;
        }
    }

    public class OracleCommand : SqliteCommand
    {
        public new OracleParameterCollection Parameters => new OracleParameterCollection(base.Parameters);
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand command)
        {
            SelectCommand = command;
        }
    }
}
