/*
 * Serves schema metadata for one table over one connection kind, loading it lazily through
 * stored-procedure calls on a DataAccessor that is opened when first needed. Field lookups fetch
 * the table's whole field schema once and then cache one DataField per name. Names that failed are
 * remembered so they are not queried again. A provider refresh clears every cache and is re-raised
 * through RefreshMetaData, while a change to either of the two section tables clears only the
 * field caches.
 */
namespace Sage.Data.CRE
{
  using System;
  using System.Collections;
  using System.Collections.Specialized;
  using System.Data;
  using Sage.AOF;
  using Sage.Data.AOF;
  using Sage.Data.MetaData;

  internal class MetaDataTable:MarshalByRefObject, IMetaDataTable
  {
    public MetaDataTable(string tableName, MetaDataLoader.ConnectionType connectionType)
    {
      this._tableName = tableName;
      this._connectionType = connectionType;
    }

    public event RefreshMetaDataHandler RefreshMetaData;

    #region IMetaDataTable Members

    /// <summary>
    /// A name already marked bad returns null at once. Otherwise a missing cache entry triggers
    /// GetField, which puts the name either in _fieldHash or in _badFields, so the final read
    /// yields the DataField or null.
    /// </summary>
    public IDataField this[string field]
    {
      get
      {
        if (this._badFields.Contains(field))
        {
          return null;
        }

        if (this._fieldHash[field] == null)
        {
          this.GetField(field);
        }

        return (IDataField)this._fieldHash[field];
      }
    }

    public void GetAllFields(ArrayList fields)
    {
      this.EnsureConnection();
      WorkingSet ws = new WorkingSet();
      ws.AddValue("@TableName", this._tableName);
      ws.AddValue("@Type", this._connectionType == MetaDataLoader.ConnectionType.LegacySystemConnection ? "SYSTEM" : "DATA");
      DataTable results = this._connection.GetDataTable(DataAccessor.RawCommandsGroup, "Call sp_getSchemaData [!string:@TableName] [!string:@Type]", ws);
      results.DefaultView.Sort = "FieldId";
      foreach (DataRowView drv in results.DefaultView)
      {
        DataField df = new DataField(drv.Row);
        fields.Add(df);
      }
    }

    /// <summary>
    /// Loads the keys on first use, then copies them into the caller's collection. Entries already
    /// in keys are kept, so calling twice with the same collection adds each key twice.
    /// </summary>
    public void GetPrimaryKeys(StringCollection keys)
    {
      if (this._primaryKeys == null)
      {
        this.GetPrimaryKeys();
      }

      foreach (string key in this._primaryKeys)
      {
        keys.Add(key);
      }
    }

    /// <summary>
    /// Description and FileName share one load, which runs again on each read while the value is
    /// still null, for example when the procedure sets no such property.
    /// </summary>
    public string Description
    {
      get
      {
        if (this._description == null)
        {
          this.GetTableMetaData();
        }

        return this._description;
      }
    }

    public string FileName
    {
      get
      {
        if (this._fileName == null)
        {
          this.GetTableMetaData();
        }

        return this._fileName;
      }
    }

    #endregion

    #region private members

    /// <summary>
    /// Opens the accessor only once and subscribes to its provider's events. Those subscriptions
    /// are what allow cached metadata to be dropped later.
    /// </summary>
    private void EnsureConnection()
    {
      if (this._connection == null)
      {
        this._connection = new DataAccessor(this.GetConnection());
        this._connection.Provider.RefreshData += this.Provider_RefreshData;
        this._connection.Provider.TableChanged += this.Provider_TableChanged;
      }
    }

    /// <summary>
    /// Rebuilds the key list from the first column of each result row. A null result throws instead
    /// of leaving an empty list.
    /// </summary>
    private void GetPrimaryKeys()
    {
      if (this._primaryKeys != null)
      {
        this._primaryKeys = null;
      }

      this.EnsureConnection();
      WorkingSet ws = new WorkingSet();
      ws.AddValue("@TableName", this._tableName);
      ws.AddValue("@Type", this._connectionType == MetaDataLoader.ConnectionType.LegacySystemConnection ? "SYSTEM" : "DATA");
      DataTable results = this._connection.GetDataTable(DataAccessor.RawCommandsGroup, "Call sp_getPrimaryKeys [!string:@TableName] [!string:@Type]", ws);
      if (results != null)
      {
        this._primaryKeys = new StringCollection();
        foreach (DataRow row in results.Rows)
        {
          string primaryKeyField = (string)row[0];
          this._primaryKeys.Add(primaryKeyField);
        }
      }
      else
      {
        throw new DataException("Invalid schema information.");
      }
    }

    /// <summary>
    /// On the first call, this fetches every field of the table in one query by passing an empty
    /// field name, and later calls filter that cached table. Exactly one matching row becomes a
    /// cached DataField. Zero or several rows, a null result, or any exception, which is logged and
    /// not rethrown, mark the name as bad. Quotes are doubled, so O'Brien is filtered as
    /// ColumnName='O''Brien'.
    /// </summary>
    private void GetField(string field)
    {
      try
      {
        if (this._allFieldData == null)
        {
          this.EnsureConnection();

          WorkingSet ws = new WorkingSet();
          ws.AddValue("@TableName", this._tableName);
          // Here both legacy and core connections are queried as SYSTEM.
          ws.AddValue("@Type", this._connectionType == MetaDataLoader.ConnectionType.LegacySystemConnection ||
                               this._connectionType == MetaDataLoader.ConnectionType.CoreConnection ? "SYSTEM" : "DATA");
          ws.AddValue("@FieldName", string.Empty);
          this._allFieldData = this._connection.GetDataTable(DataAccessor.RawCommandsGroup, "Call sp_getFieldSchemaData [!string:@TableName] [!string:@Type] [!string:@FieldName]", ws);
        }

        if (this._allFieldData != null)
        {
          DataRow[] results = this._allFieldData.Select($"ColumnName='{field.Replace("'", "''")}'");
          if (results.Length == 1)
          {
            DataField df = new DataField(results[0]);
            this._fieldHash.Add(field, df);
          }
          else
          {
            this._badFields.Add(field);
          }
        }
        else
        {
          this._badFields.Add(field);
        }
      }
      catch (Exception x)
      {
        Diagnostics.EventLogger.LogException(x);
        this._badFields.Add(field);
      }
    }

    private void GetTableMetaData()
    {
      this.EnsureConnection();
      WorkingSet ws = new WorkingSet();
      ws.AddValue("@TableName", this._tableName);
      DataTable results = this._connection.GetDataTable(DataAccessor.RawCommandsGroup, "Call sp_getTableMetaData [!string:@TableName]", ws);
      // Both casts give null when the procedure returns no table or sets no such property.
      this._description = (string)results?.ExtendedProperties["Description"];
      this._fileName = (string)results?.ExtendedProperties["FileName"];
    }

    /// <summary>
    /// Starts from the system connection, so any kind without a case, such as UseHeuristics, uses
    /// it. The accounting kind prefers the session's company data folder connection when one exists
    /// and otherwise uses the current accounting connection.
    /// </summary>
    private IConnectionInfo GetConnection()
    {
      IConnectionInfo targetConnectionInfo = CurrentConnectionInfo.GetSystemInfo();

      CRESession session = CRESessionFactory.GetCRESession();
      switch (this._connectionType)
      {
        case MetaDataLoader.ConnectionType.CoreConnection:
          targetConnectionInfo = session.CoreConnection;
          break;
        case MetaDataLoader.ConnectionType.AccountingDataFolderConnection:
          if (session.CompanyDataFolderConnection != null)
          {
            targetConnectionInfo = session.CompanyDataFolderConnection;
          }
          else
          {
            targetConnectionInfo = CurrentConnectionInfo.GetAccountingInfo();
          }

          break;
        case MetaDataLoader.ConnectionType.LegacySystemConnection:
          targetConnectionInfo = CurrentConnectionInfo.GetSystemInfo();
          break;
        case MetaDataLoader.ConnectionType.EstimatingEstimateConnection:
          targetConnectionInfo = CurrentConnectionInfo.GetEstimatingEstimateInfo();
          break;
        case MetaDataLoader.ConnectionType.EstimatingDatabaseConnection:
          targetConnectionInfo = CurrentConnectionInfo.GetEstimatingDatabaseInfo();
          break;
      }

      return targetConnectionInfo;
    }

    /// <summary>
    /// Drops every cache so each lookup reloads on its next query, then notifies subscribers such
    /// as MetaDataLoader.
    /// </summary>
    private void Provider_RefreshData(object sender)
    {
      this._fieldHash.Clear();
      this._badFields.Clear();
      this._allFieldData = null;
      this._description = null;
      this._fileName = null;
      if (this._primaryKeys != null)
      {
        this._primaryKeys.Clear();
        this._primaryKeys = null;
      }

      if (this.RefreshMetaData != null)
      {
        this.RefreshMetaData(sender);
      }
    }

    /// <summary>
    /// A change to either of these two section tables, matched by exact case-sensitive name, clears
    /// only the field data. Bad-field names, primary keys, description and file name stay cached.
    /// </summary>
    private void Provider_TableChanged(object sender, string tablename)
    {
      if (tablename == "CTL_TS_SECTIONS" || tablename == "FLD_TS_SECTIONS")
      {
        this._fieldHash.Clear();
        this._allFieldData = null;
      }
    }

    #endregion

    #region protected members

    #region data members

    protected ArrayList _badFields = new ArrayList();
    protected DataTable _allFieldData;
    protected MetaDataLoader.ConnectionType _connectionType;
    protected StringCollection _primaryKeys;
    protected DataAccessor _connection;
    protected string _description;
    protected string _fileName;
    protected Hashtable _fieldHash = new Hashtable();
    protected string _tableName = "";

    #endregion

    #endregion
  }
}
