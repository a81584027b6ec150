/*
 * Runs one SQL statement per call against SQLite or SQL Server, chosen by the constructor's flag,
 * on a connection opened and disposed within that call. CreateCommand turns the flat params array
 * into named parameters. GetDataTable loads every row into a DataTable, and ExecuteNonQuery
 * returns the provider's affected-row count. Any exception, from opening the connection to running
 * the statement, is logged through AccessUtils.LogPush and becomes null or -1.
 */
using System;
using System.Data;
using System.Data.Common;

namespace DataLayer
{
    public class DataLayer
    {
        private string _connectionString;
        private bool _useSqlLite;

        // webService, webServiceIp and the last flag are taken as the callers pass them; this server does not use them
        public DataLayer(string connectionString, bool webService, string webServiceIp, bool useSqlLite, bool lastFlag)
        {
            _connectionString = connectionString;
            _useSqlLite = useSqlLite;
        }

        private DbConnection OpenConnection()
        {
            DbConnection conn;
            if (_useSqlLite)
                conn = new Microsoft.Data.Sqlite.SqliteConnection(_connectionString);
            else
                conn = new System.Data.SqlClient.SqlConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// The array must hold an even number of items. With an odd count, parameters[i + 1] runs
        /// past the end and throws, and the caller's catch turns that into null or -1.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection conn, string sql, object[] parameters)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // parameters come in pairs: name, value
            for (int i = 0; i < parameters.Length; i += 2)
            {
                DbParameter param = cmd.CreateParameter();
                param.ParameterName = (string)parameters[i];
                // A C# null would leave the parameter without a value, which the providers reject,
                // while DBNull.Value sends SQL NULL.
                param.Value = parameters[i + 1] ?? DBNull.Value;
                cmd.Parameters.Add(param);
            }
            return cmd;
        }

        // the rows of a query; null when it fails
        public DataTable GetDataTable(string sql, params object[] parameters)
        {
            try
            {
                // The reader, the command and then the connection are disposed after Load has
                // copied every row, so the returned table needs no open connection.
                using (DbConnection conn = OpenConnection())
                using (DbCommand cmd = CreateCommand(conn, sql, parameters))
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    DataTable table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("GetDataTable: " + ex.Message, ex);
                return null;
            }
        }

        // the number of rows a statement changed; -1 when it fails
        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            try
            {
                using (DbConnection conn = OpenConnection())
                using (DbCommand cmd = CreateCommand(conn, sql, parameters))
                {
                    // An UPDATE that matches no row gives 0, not -1, and Queries relies on that to
                    // tell "no such row" from a failure.
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.LogPush.Error("ExecuteNonQuery: " + ex.Message, ex);
                return -1;
            }
        }
    }
}
