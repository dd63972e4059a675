/*
 * Wraps the DbConnection given at construction, and InitCommand attaches that connection to a
 * command so the command runs on it.
 */
using System.Data.Common;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    public class ZmConnection
    {
        public DbConnection Connection { get; }

        public ZmConnection(DbConnection connection)
        {
            Connection = connection;
        }

        public void InitCommand(DbCommand cmd)
        {
            cmd.Connection = Connection;
        }
    }
}
