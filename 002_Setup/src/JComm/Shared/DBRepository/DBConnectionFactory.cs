using System.Data.SqlClient;

namespace JComm.Shared.DBRepository
{
    /// <summary>
    /// Base contract of the repository handlers.
    /// </summary>
    public interface IWSDBRepositoryHandler
    {
    }

    /// <summary>
    /// Gives a new, unopened connection for the connection string.
    /// </summary>
    public class DBConnectionFactory : IDBConnectionFactory
    {
        private readonly string _connectionString;

        public DBConnectionFactory(string connectionString)
        {
            _connectionString = connectionString;
        }

        public SqlConnection GetSqlConnection()
        {
            return new SqlConnection(_connectionString);
        }
    }
}
