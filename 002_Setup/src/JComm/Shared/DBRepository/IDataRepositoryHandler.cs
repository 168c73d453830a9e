/*
 * Extends the repository handler contract with a query that runs SQL as the given command type and
 * returns string results.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using JComm.Shared.Models;
using JComm.Shared.Services.Log;

namespace JComm.Shared.DBRepository
{
    public interface IDataRepositoryHandler : IWSDBRepositoryHandler
    {
        List<string> GetItemsByDataReader(string sql, CommandType type, params SPParameter[] spparameters);
    }

   
}
