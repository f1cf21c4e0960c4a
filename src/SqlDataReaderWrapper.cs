/*
 * Wraps a SqlDataReader so that columns are read by ordinal, and a DBNull value gives a default
 * instead of reaching the typed getter. A non-null value must already have the requested type,
 * because it is not converted.
 */
using System.Data.SqlClient;

using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit
{
  public class SqlDataReaderWrapper: Controller
  {
    protected SqlDataReader mDataReader;

    public SqlDataReaderWrapper(SqlDataReader r) 
    {
      mDataReader = r;
    }
    
    public System.DateTime GetDateTime(int i)
    {
      // A null date column reads as DateTime.MinValue.
      return GetDateTime(i, System.DateTime.MinValue);
    }

    public System.DateTime GetDateTime(int i, System.DateTime defValue)
    {
      if (mDataReader.IsDBNull(i))
        return defValue;
      return mDataReader.GetDateTime(i);
    }

    public int GetInt(int i, int defValue)
    {
      if (mDataReader.IsDBNull(i))
        return defValue;
      return mDataReader.GetInt32(i);
    }

    public string GetString(int i, string defValue)
    {
      if (mDataReader.IsDBNull(i))
        return defValue;
      return mDataReader.GetString(i);
    }

    public string GetString(int i)
    {
      // A null column gives null, the same result as the overload that takes an explicit null
      // default.
      return GetString(i, null);
    }

    public int GetInt(int i)
    {
      return GetInt(i, 0);
    }
  }
}
