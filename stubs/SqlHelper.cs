// Stand-in for Microsoft.ApplicationBlocks.Data.SqlHelper (the Data Access Application Block), which no
// package registry serves: only the one call this program makes, run for real on the given connection.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    public sealed class SqlHelper
    {
        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            using (SqlCommand cmd = new SqlCommand(commandText, connection))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
            {
                cmd.CommandType = commandType;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
        }
    }
}
