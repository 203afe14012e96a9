using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using System.Data.SqlClient;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    public class DatabaseState
    {
        public string Name { get; private set; }
        /// <summary>
        /// Raw numeric state as read from the "state" column; StateDescription carries its text
        /// form.
        /// </summary>
        public int State { get; private set; }
        public string StateDescription { get; private set; }

        /// <summary>
        /// Gets a value indicating if the database is online.
        /// </summary>
        public bool Online
        {
            get
            {
                // Status must equal 0 aka ONLINE
                return 0 == State;
            }
        }

        /// <summary>
        /// The reader must already be positioned on a row exposing name, state and state_desc
        /// columns.
        /// </summary>
        public DatabaseState(SqlDataReader r)
        {
            Name = r.ReadColumn<string>("name");
            State = r.ReadColumn<int>("state");
            StateDescription = r.ReadColumn<string>("state_desc");
        }
    }
}
