/*
 * Pairs a server name, in server or server\instance form, with whether it is local or on the
 * network. Instances order by name alone, which lets lists of them be sorted.
 */
using System;

namespace TELTATRO.SqlKit
{
    public enum SqlServerLocation
    {
        Unknown,
        Local,
        Network
    }
    public struct SqlServerInfo : IComparable<SqlServerInfo>
    {
        private string mServerName;
        private SqlServerLocation mServerLocation;

        public string ServerName
        {
            get { return mServerName; }
        }

        public SqlServerLocation ServerLocation
        {
            get { return mServerLocation; }
        }

        public SqlServerInfo(string serverName, SqlServerLocation serverLocation)
        {
            mServerName = serverName;
            mServerLocation = serverLocation;
        }

        public SqlServerInfo(string serverName)
        {
            mServerName = serverName;
            // Only the part before the first backslash is checked, so PC1\SQLEXPRESS is judged by
            // PC1.
            if (SqlHelpers.IsLocal(serverName.Split('\\')[0]))
            {
                mServerLocation = SqlServerLocation.Local;
            }
            else
            {
                mServerLocation = SqlServerLocation.Network;
            }
        }

        #region IComparable<SqlServerInfo> Members

        public int CompareTo(SqlServerInfo other)
        {
            // Location plays no part in the ordering.
            return ServerName.CompareTo(other.ServerName);
        }

        #endregion
    }
}
