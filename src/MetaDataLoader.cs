/*
 * Hands out MetaDataTable objects for a table name and a connection kind. It caches them in a
 * static hashtable shared by all loader instances, so each combination of table name, connection
 * kind and connection string is built once. Callers can name the kind directly, pass it as a
 * string or enum value through loaderInformation, or let the table name's pattern choose it. Every
 * table it returns has this loader's handler attached, and refresh events from those tables are
 * re-raised through this loader's RefreshMetaData event.
 */
namespace Sage.Data.CRE
{
  using System;
  using System.Collections;
  using System.Data;
  using Sage.Data.MetaData;

  public class MetaDataLoader:IMetaDataLoader
  {
    /// <summary>
    /// Keys join the table name, the connection kind's name and that kind's connection string.
    /// </summary>
    protected static Hashtable _instanceHash = new Hashtable();
    /// <summary>
    /// The zero-based index at which the name pattern expects its underscore; for example,
    /// ABC_Items has '_' at index 3.
    /// </summary>
    private const int TypicalLocationForPervasiveTableNameExtensionJoiner = 3;

    public enum ConnectionType
    {
      CoreConnection = 0,
      AccountingDataFolderConnection = 1,
      EstimatingEstimateConnection = 2,
      EstimatingDatabaseConnection = 3,
      LegacySystemConnection = 4,
      UseHeuristics = 5,
    }

    #region IMetaDataLoader Members

    /// <summary>
    /// A null or empty name gives null, and UseHeuristics defers to the overload that chooses the
    /// kind from the name.
    /// </summary>
    public IMetaDataTable GetMetaData(string tableName, ConnectionType connectionType)
    {
      if (tableName == null || tableName.Length == 0)
      {
        return null;
      }

      if (connectionType == ConnectionType.UseHeuristics)
      {
        return this.GetMetaData(tableName);
      }

      return this.MetaData(tableName, connectionType);
    }

    /// <summary>
    /// Only names whose first underscore is at index 3 are resolved. A QXM prefix, in any case,
    /// selects the core connection, and any other name of that shape selects the accounting data
    /// folder. For example, qxm_Fields goes to CoreConnection, abc_Items goes to
    /// AccountingDataFolderConnection, and Items returns null. A null name is not checked here and
    /// throws at IndexOf.
    /// </summary>
    public IMetaDataTable GetMetaData(string tableName)
    {
      IMetaDataTable t = null;

      if (tableName.IndexOf('_') == TypicalLocationForPervasiveTableNameExtensionJoiner && tableName.ToUpper().StartsWith("QXM"))
      {
        t = this.MetaData(tableName, ConnectionType.CoreConnection);
      }
      else if (tableName.IndexOf('_') == TypicalLocationForPervasiveTableNameExtensionJoiner)
      {
        t = this.MetaData(tableName, ConnectionType.AccountingDataFolderConnection);
      }

      return t;
    }

    /// <summary>
    /// Expects table.field and uses only the first two dot-separated parts; for example,
    /// abc_Items.Qty looks up Qty in abc_Items. The table is chosen by the name heuristics. The
    /// result is null when there is no dot, the table is not resolved, or the field is unknown.
    /// </summary>
    public IDataField GetMetaDataField(string fieldSpecification)
    {
      if (string.IsNullOrEmpty(fieldSpecification))
      {
        return null;
      }

      IDataField fieldMetadata = null;

      if (fieldSpecification.Contains("."))
      {
        string[] parts = fieldSpecification.Split('.');
        string tableName = parts[0];
        string fieldName = parts[1];
        IMetaDataTable tableMetadata = this.GetMetaData(tableName);
        if (tableMetadata != null)
        {
          fieldMetadata = tableMetadata[fieldName];
        }
      }

      return fieldMetadata;
    }

    /// <summary>
    /// A string is parsed as a ConnectionType member name, and numeric text also parses. A
    /// ConnectionType value is used as it is. Any other object, including null, gives null, and so
    /// does a string that fails to parse, rather than an exception.
    /// </summary>
    public IMetaDataTable GetMetaData(string tableName, object loaderInformation)
    {
      if (string.IsNullOrEmpty(tableName))
      {
        return null;
      }

      ConnectionType ct = ConnectionType.LegacySystemConnection;
      if (loaderInformation is string)
      {
        try
        {
          ct = (ConnectionType)Enum.Parse(typeof(ConnectionType), loaderInformation.ToString());
        }
        catch (Exception)
        {
          return null;
        }
      }
      else if (loaderInformation is ConnectionType)
      {
        ct = (ConnectionType)loaderInformation;
      }
      else
      {
        return null;
      }

      return this.GetMetaData(tableName, ct);
    }

    /// <summary>
    /// Falls back to the table's own name when no Description extended property is set.
    /// </summary>
    public static string Description(DataTable t)
    {
      if (t.ExtendedProperties.Contains("Description"))
      {
        return (string)t.ExtendedProperties["Description"];
      }

      return t.TableName;
    }

    /// <summary>
    /// Returns an empty string, not null, when the FileName extended property is absent.
    /// </summary>
    public static string FileName(DataTable t)
    {
      if (t.ExtendedProperties.Contains("FileName"))
      {
        return (string)t.ExtendedProperties["FileName"];
      }

      return string.Empty;
    }

    public event RefreshMetaDataHandler RefreshMetaData;

    #endregion

    #region private members

    /// <summary>
    /// Because the connection string is part of the key, switching to another company connection
    /// yields a separate table object rather than reusing stale metadata. The handler is removed
    /// before it is added, so repeated requests from the same loader leave exactly one subscription
    /// on the shared table.
    /// </summary>
    private IMetaDataTable MetaData(string tableName, ConnectionType connectionType)
    {
      IMetaDataTable t = null;
      string key = $"{tableName}{connectionType}{this.GetConnectionInfo(connectionType)}";
      if (_instanceHash[key] == null)
      {
        t = new MetaDataTable(tableName, connectionType);
        _instanceHash[key] = t;
      }

      t = (IMetaDataTable)_instanceHash[key];
      // Every loader that asks is subscribed once; the handler keeps it alive as long as the
      // shared table entry exists.
      t.RefreshMetaData -= this.table_RefreshMetaData;
      t.RefreshMetaData += this.table_RefreshMetaData;
      return t;
    }

    /// <summary>
    /// CoreConnection has no case here, so it contributes an empty string and core tables are keyed
    /// by name and kind alone.
    /// </summary>
    private string GetConnectionInfo(ConnectionType connectionType)
    {
      string conString = "";

      switch (connectionType)
      {
        case ConnectionType.AccountingDataFolderConnection:
          conString = CurrentConnectionInfo.GetAccountingInfo().ConnectionString;
          break;
        case ConnectionType.LegacySystemConnection:
          conString = CurrentConnectionInfo.GetSystemInfo().ConnectionString;
          break;
        case ConnectionType.EstimatingEstimateConnection:
          conString = CurrentConnectionInfo.GetEstimatingEstimateInfo().ConnectionString;
          break;
        case ConnectionType.EstimatingDatabaseConnection:
          conString = CurrentConnectionInfo.GetEstimatingDatabaseInfo().ConnectionString;
          break;
      }

      return conString;
    }

    /// <summary>
    /// Re-raises a table's refresh to this loader's subscribers and passes the table's sender
    /// through.
    /// </summary>
    private void table_RefreshMetaData(object sender)
    {
      if (this.RefreshMetaData != null)
      {
        this.RefreshMetaData(sender);
      }
    }

    #endregion
  }
}
