/*
 * Adapts the shared provider contract to Oracle. It builds connections and commands from a
 * connection string and binds parameters with Oracle types under the ':' tag. It also emits Oracle
 * SQL text: nvl, || concatenation, varchar2 casts, and paging by wrapping the query in RowNum
 * subqueries. The paging column alias "rn" is also what IsSysColumn recognises, so that extra
 * column can be set apart from real data. Test goes through CreateByConfig and GetAllTables to
 * show whether a host and credentials work.
 */
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;
using com.jalvanix.zmrunlib.appcom.common.framework;
using com.jalvanix.zmrunlib.appcom.common.util;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    public class OracleProvider : BaseProvider
    {
        public OracleProvider()
        {
        }

        /// <summary>
        /// The given string is stored as is and only used when GetConnection creates an
        /// OracleConnection.
        /// </summary>
        public OracleProvider(string constr)
        {
            this.ConnectionString = constr;
        }
        
        public override ZmConnection GetConnection()
        {
            var connection = new OracleConnection(this.ConnectionString);
            return new ZmConnection(connection);
        }

        public static BaseProvider CreateProvider()
        {
            return new OracleProvider();
        }

        public static BaseProvider CreateByConfig(ZmHash connectionConfig)
        {
            String hostname = connectionConfig.GetStringValue("hostname");
            String username = connectionConfig.GetStringValue("username");
            String password = connectionConfig.GetStringValue("password");
            // The three values are joined into the string unchanged, so hostname must be a data
            // source Oracle accepts.
            string constr = "Data Source="+hostname+";User Id=" + username + ";Password=" + password;
            return new OracleProvider(constr);
        }
        
        /// <summary>
        /// Builds the same hash that CreateByConfig reads, then lists every table. It reports
        /// success with the comma-joined table names, or returns the exception message as an error
        /// instead of throwing.
        /// </summary>
        public static ZmReturnMsg Test(string hostname, string userName, string password)
        {
            ZmHash hash = new ZmHash();
            hash.Add("hostname", hostname);
            hash.Add("username", userName);
            hash.Add("password", password);
            BaseProvider provider = CreateByConfig(hash);
            try
            {
                String tableStr= provider.GetAllTables().Join(",");
                return ZmReturnMsg.OkMsg("测试成功！获取到所有表为："+tableStr);
            }
            catch (Exception e)
            {
                return ZmReturnMsg.ErrorMsg(e.Message);
            }
        }

        /// <summary>
        /// Names the parameter as ':' plus ParamName, which matches the text rewritten by
        /// ProcessCommandText.
        /// </summary>
        public override void AddCmdParam(DbCommand cmd, ZmSqlParam parm, Object val)
        {
            OracleCommand ocmd = cmd as OracleCommand;
            OracleDbType dbType = this.GetSqlType(parm.DataType);
            // A Varchar2 whose declared length is 8000 or more is added with size -1 rather than a
            // fixed size.
            if (dbType == OracleDbType.Varchar2 && parm.LenSize >= 8000)
            {
                ocmd.Parameters.Add(this.GetParameterTag() + parm.ParamName,
                    dbType, -1);
            }
            else
            {
                ocmd.Parameters.Add(this.GetParameterTag() + parm.ParamName,
                    dbType);
            }

            // A null value is sent as DBNull so the parameter still binds.
            ocmd.Parameters[this.GetParameterTag() + parm.ParamName].Value = val == null ? DBNull.Value : val;
            // Direction is set only for out-type parameters, so all others keep the default.
            if (parm.isInOutTypeOut())
            {
                ocmd.Parameters[this.GetParameterTag() + parm.ParamName].Direction = parm.getParameterDirection();
            }
        }

        /// <summary>
        /// Maps the framework's type names to Oracle types. BOOL and BOOLEAN go to Int32, and any
        /// unlisted name, null included, falls to Varchar2.
        /// </summary>
        private OracleDbType GetSqlType(String datatype)
        {
            switch (datatype)
            {
                case "LOB":
                    return OracleDbType.Blob;
                case "DATETIME":
                case "DATE":
                    return OracleDbType.Date;
                case "NUMERIC":
                    return OracleDbType.Decimal;
                case "INT":
                    return OracleDbType.Int32;
                case "LONG":
                case "BIGINT":
                    return OracleDbType.Int64;
                case "DECIMAL":
                    return OracleDbType.Decimal;
                case "BOOL":
                case "BOOLEAN":
                    return OracleDbType.Int32;
                default:
                    return OracleDbType.Varchar2;
            }
        }

        public override DbDataAdapter CreateDbDataAdapter(DbCommand cmd)
        {
            return new OracleDataAdapter(cmd as OracleCommand);
        }

        public override DbCommand CreateCommand(ZmConnection connection)
        {
            var cmd = new OracleCommand();
            connection.InitCommand(cmd);
            return cmd;
        }

        public override String SqlGetInsertIncreaseId()
        {
            return ";select last_insert_id();";
        }

        public override char GetParameterTag()
        {
            return ':';
        }

        /// <summary>
        /// Names are returned unchanged, with null becoming an empty string, so no quoting is
        /// added.
        /// </summary>
        public override String QuoteName(String Name)
        {
            return Name ?? "";
        }

        public override String SqlCastVarchar(String field, int len)
        {
            return "  cast(" + field + " as varchar2(" + len + "))  ";
        }

        public override String SqlConcat(params String[] fields)
        {
            return " (" + string.Join(" || ", fields) + ") ";
        }

        public override String SqlIsNull(String field, String nullValue)
        {
            return " nvl(" + field + "," + nullValue + ") ";
        }

        public override String SqlSelect(String Tables, String wheres, String orderbys, params String[] fields)
        {
            String sql = "select ";
            sql += string.Join(",", fields);
            sql += " from " + Tables;
            if (!String.IsNullOrEmpty(wheres))
            {
                sql += " where " + wheres;
            }

            if (!String.IsNullOrEmpty(orderbys))
            {
                sql += " order by  " + orderbys;
            }

            return sql;
        }

        /// <summary>
        /// This reuses the paging builder with start 0, so no rn filter is added. A top of 0 or
        /// less also drops the RowNum cap and returns every row.
        /// </summary>
        public override String SqlSelectTop(int top, String Tables, String wheres, String orderbys,
            params String[] fields)
        {
            return this.SqlSelectStartLimit(0, top, Tables, wheres, orderbys, fields);
        }

        public override String SqlSelectStartLimit(int start, int count, String Tables, String wheres, String orderbys,
            params String[] fields)
        {
            // Builds a paged query. The innermost query filters and sorts, a query over it numbers
            // the sorted rows with RowNum and caps them at start + count, and an outer query keeps
            // only rows numbered above start. For example, start 10 and count 20 give a cap of
            // RowNum<=30 and an outer filter of rn>10, which returns rows 11 to 30.
            String tbPart = Tables.Trim();
            String tbAlias = "IT";
            bool hasTbAlias = false;
            // When Tables holds a space, its last word is taken as the alias. "EMP e" gives alias
            // e, which is also used to name the RowNum subquery and the outer one. A bare "EMP"
            // gets the alias IT appended instead.
            if (tbPart.Contains(" "))
            {
                String[] arrTables = tbPart.Split(' ');
                tbAlias = arrTables[arrTables.Length - 1];
                hasTbAlias = true;
            }
            
            
            // A maxRow of zero or less adds no RowNum cap.
            int maxRow = start + count;
            String sql = "select " + tbAlias + ".*";
            sql += " from " + Tables;
            if (!hasTbAlias)
            {
                sql += " " + tbAlias + " ";
            }

            if (!String.IsNullOrEmpty(wheres))
            {
                sql += " where " + wheres;
            }

            if (!String.IsNullOrEmpty(orderbys))
            {
                sql += " order by  " + orderbys;
            }

            // RowNum is given after the sort, so the rows are numbered in their sorted order.
            sql = "select " + tbAlias + ".* ,RowNum  " + OracleRowNoFieldAlias + "  from ( " + sql + " ) " + tbAlias;
            if (maxRow > 0)
            {
                sql += " where RowNum<=" + maxRow.ToString() + " ";
            }

            // Only this outermost select takes the caller's fields. The inner levels select
            // alias.*, so the fields may refer to the rn column or, when an alias was given, to
            // that alias.
            String wrapsql = "select ";
            wrapsql += string.Join(",", fields);
            wrapsql += " from  ( " + sql + "   )  ";
            if (hasTbAlias)
            {
                wrapsql += " " + tbAlias + " ";
            }

            if (start > 0)
            {
                wrapsql += " where  " + OracleRowNoFieldAlias + ">" + start.ToString() + " ";
            }

            return wrapsql;
        }

        public override String ProcessCommandText(String sql)
        {
            // Every '@' outside a quoted string literal is rewritten to ':', so parameters written
            // as @name bind with the ':' tag.
            if (!StringUtil.IsNullOrEmpty(sql) && StringUtil.Contains(sql, "@"))
            {
                // Quoted literals are matched first and kept as they are, so an '@' inside a
                // string literal is left alone.
                return Regex.Replace(sql, "'[^']*'|@", m => m.Value == "@" ? ":" : m.Value);
            }
            else
            {
                return sql;
            }
        }

        public override String getProviderName()
        {
            return "Oracle";
        }

        public const String OracleRowNoFieldAlias = "rn";

        /// <summary>
        /// Both listings read only objects owned by the connected user, and return the first column
        /// of each row.
        /// </summary>
        public override ZmStringList GetAllTables()
        {
            return ExecFirstColumn(" select TABLE_NAME from user_tables ");
        }

        public override ZmStringList GetAllViews()
        {
            return ExecFirstColumn(" select VIEW_NAME from user_views ");
        }

        /// <summary>
        /// A single space is returned, so column aliases are written without the AS keyword.
        /// </summary>
        public override string SqlSelectAs()
        {
            return " ";
        }

        public override bool IsNameUpperCase()
        {
            return true;
        }

        /// <summary>
        /// The check ignores case, so the paging column "rn" is matched even when Oracle returns it
        /// as "RN". A null or empty name returns false.
        /// </summary>
        public override bool IsSysColumn(String colName)
        {
            if (String.IsNullOrEmpty(colName))
            {
                return false;
            }
            return colName.ToLower() == OracleRowNoFieldAlias;
        }
    }
}
