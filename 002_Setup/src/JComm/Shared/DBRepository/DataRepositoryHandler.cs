/*
 * DataRepositoryHandler takes a new connection from the factory on every call, binds the
 * SPParameter values to a SqlCommand of the given type, and opens the connection. It then runs a
 * reader and lets WSDataReaderHandlerUtility turn it into a list of strings. The list is built
 * while the reader is still open, and the using blocks then dispose reader, command and
 * connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using JComm.Shared.Models;
using JComm.Shared.Services.Log;

namespace JComm.Shared.DBRepository
{
    /// <summary>
    /// Reads the first column of each row as text (null for DBNull).
    /// </summary>
    public class WSDataReaderHandlerUtility
    {
        /// <summary>
        /// No rows gives an empty list, and columns after the first are ignored.
        /// </summary>
        public List<string> ReadFirstColumn(IDataReader reader)
        {
            var result = new List<string>();
            while (reader.Read())
                result.Add(reader.IsDBNull(0) ? null : reader.GetValue(0).ToString());
            return result;
        }
    }

    /// <summary>
    /// Runs SQL with its parameters on a connection from the factory; errors are logged and
    /// thrown on.
    /// </summary>
    public class DataRepositoryHandler : IDataRepositoryHandler
    {
        private readonly IDBConnectionFactory _connectionFactory;
        private readonly WSDataReaderHandlerUtility _readerUtility;
        private readonly ILog _log;

        public DataRepositoryHandler(IDBConnectionFactory connectionFactory, WSDataReaderHandlerUtility readerUtility, ILog log)
        {
            _connectionFactory = connectionFactory;
            _readerUtility = readerUtility;
            _log = log;
        }

        public List<string> GetItemsByDataReader(string sql, CommandType type, params SPParameter[] spparameters)
        {
            try
            {
                using (var connection = _connectionFactory.GetSqlConnection())
                using (var command = new SqlCommand(sql, connection) { CommandType = type })
                {
                    foreach (var parameter in spparameters)
                        command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? System.DBNull.Value);
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                        return _readerUtility.ReadFirstColumn(reader);
                }
            }
            catch (System.Exception ex)
            {
                _log.Write("Database query failed", ex);
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
        }
    }
}
