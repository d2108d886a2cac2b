/*
 * Holds four process-wide connections in static fields, each with a plain getter and setter.
 * Nothing is checked or copied: a getter gives null until its setter runs, and each later set
 * replaces the value for every reader in the process.
 */
namespace Sage.Data.CRE
{
  using Sage.Data.AOF;

  /// <summary>
  /// The connections the host program has made current; it sets each one before a loader needs it.
  /// </summary>
  public static class CurrentConnectionInfo
  {
    public static IConnectionInfo GetAccountingInfo() => _accountingInfo;

    public static void SetAccountingInfo(IConnectionInfo info) => _accountingInfo = info;

    public static IConnectionInfo GetSystemInfo() => _systemInfo;

    public static void SetSystemInfo(IConnectionInfo info) => _systemInfo = info;

    public static IConnectionInfo GetEstimatingEstimateInfo() => _estimatingEstimateInfo;

    public static void SetEstimatingEstimateInfo(IConnectionInfo info) => _estimatingEstimateInfo = info;

    public static IConnectionInfo GetEstimatingDatabaseInfo() => _estimatingDatabaseInfo;

    public static void SetEstimatingDatabaseInfo(IConnectionInfo info) => _estimatingDatabaseInfo = info;

    #region data members

    /// <summary>
    /// These fields are static and shared by every thread, so the tests turn off parallel runs and
    /// set all four again before each test.
    /// </summary>
    private static IConnectionInfo _accountingInfo;
    private static IConnectionInfo _systemInfo;
    private static IConnectionInfo _estimatingEstimateInfo;
    private static IConnectionInfo _estimatingDatabaseInfo;

    #endregion
  }
}
