namespace Sage.Data.CRE
{
  using Sage.Data.AOF;

  /// <summary>
  /// The host program's connections for this process; CompanyDataFolderConnection stays null until
  /// the host sets one.
  /// </summary>
  public class CRESession
  {
    public IConnectionInfo CoreConnection
    {
      get => this._coreConnection;

      set => this._coreConnection = value;
    }

    public IConnectionInfo CompanyDataFolderConnection
    {
      get => this._companyDataFolderConnection;

      set => this._companyDataFolderConnection = value;
    }

    #region data members

    protected IConnectionInfo _coreConnection;
    protected IConnectionInfo _companyDataFolderConnection;

    #endregion
  }

  public static class CRESessionFactory
  {
    private static CRESession _session;

    /// <summary>
    /// Returns the process's one session, made on the first call.
    /// </summary>
    public static CRESession GetCRESession() => _session ??= new CRESession();
  }
}
