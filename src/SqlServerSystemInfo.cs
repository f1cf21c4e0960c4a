/*
 * Immutable value whose fields are set only through its three-argument constructor; the nested
 * enum lists four editions.
 */
using System.Management;
using Microsoft.Win32;

namespace TELTATRO.SqlKit
{
    /// <summary>
    /// Holds the system id, the name of the server and the edition of the database.
    /// </summary>
    public struct SqlServerSystemInfo
    {
        public enum SqlServerEditions
        {
            Express,
            Standard,
            Compact,
            Unknown
        }

        private string mSystemID;
        private string mServerName;
        /// <summary>
        /// In a default instance of the struct this is Express, the enum's zero value, and both
        /// strings are null.
        /// </summary>
        SqlServerEditions mEdition;

        public string SystemID
        {
            get { return mSystemID; }
        }

        public string ServerName
        {
            get { return mServerName; }
        }



        public SqlServerEditions Edition
        {
            get { return mEdition; }
        }

        /// <summary>
        /// Stores the values as given, without checks.
        /// </summary>
        public SqlServerSystemInfo(string systemID, string serverName, SqlServerEditions edition)
        {
            mSystemID = systemID;
            mServerName = serverName;
            mEdition = edition;
        }


    }
}
