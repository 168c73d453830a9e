using System.Data;
using System.Linq;
using JComm.Shared.Models;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace JComm.Shared.DBRepository
{
    /// <summary>
    /// Reads the site's data from the FennotraConstructionDM database.
    /// </summary>
    public class DataRepositoryService
    {
        private readonly IDataRepositoryHandler _handler;
        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;

        public DataRepositoryService(IDataRepositoryHandler handler, IHostingSystem hostingSystem, ILog log)
        {
            _handler = handler;
            _hostingSystem = hostingSystem;
            _log = log;
        }

        /// <summary>
        /// The account code (site id) of the first company; null where there is none.
        /// </summary>
        public string GetAccountCode()
        {
            var rows = _handler.GetItemsByDataReader("SELECT TOP 1 AccountCode FROM dbo.Company WHERE AccountCode <> @empty", CommandType.Text,
                new SPParameter { Name = "@empty", Value = string.Empty });
            return rows.FirstOrDefault();
        }
    }
}
