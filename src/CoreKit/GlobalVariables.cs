namespace TELTATRO.CoreKit
{
  /// <summary>
  /// Switches that a program sets once for the whole process.
  /// </summary>
  public static class GlobalVariables
  {
    static bool mDisableSQLServerExpress;
    static bool mDisableAllSQLServers;

    /// <summary>
    /// When true no SQL Server Express instance is offered.
    /// </summary>
    public static bool DisableSQLServerExpress { get { return mDisableSQLServerExpress; } set { mDisableSQLServerExpress = value; } }

    /// <summary>
    /// When true no SQL Server instance at all is offered.
    /// </summary>
    public static bool DisableAllSQLServers { get { return mDisableAllSQLServers; } set { mDisableAllSQLServers = value; } }
  }
}
