/*
 * Declares the contract through which repository code obtains its SQL Server connection.
 */
using System.Data.SqlClient;

namespace JComm.Shared.DBRepository
{
    public interface IDBConnectionFactory
    {
        SqlConnection GetSqlConnection();
    }

   
}
