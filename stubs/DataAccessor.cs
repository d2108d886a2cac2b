// Stand-in for Sage.Data.AOF: the database server and its data dictionary. A connection string is
// the path of a data folder; its Tables.tsv and Fields.tsv (see README.md) are read on each call.
namespace Sage.Data.AOF
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Text.RegularExpressions;
  using Sage.AOF;

  public interface IConnectionInfo
  {
    string ConnectionString { get; }
  }

  public class ConnectionInfo:IConnectionInfo
  {
    public ConnectionInfo(string connectionString)
    {
      this.ConnectionString = connectionString;
    }

    public string ConnectionString { get; }
  }

  public class DataAccessor
  {
    public const string RawCommandsGroup = "RAW_DB_COMMANDS";

    public DataAccessor(IConnectionInfo connectionInfo)
    {
      this.Provider = DataProvider.For(connectionInfo.ConnectionString);
    }

    public DataProvider Provider { get; }

    /// <summary>
    /// Runs "Call procedure [!string:@Name]..." with each parameter taken from the working set.
    /// </summary>
    public DataTable GetDataTable(string group, string command, WorkingSet ws)
    {
      Match call = Regex.Match(command, @"^Call (\w+)((?: \[!string:@\w+\])*)$");
      if (group != RawCommandsGroup || !call.Success)
      {
        throw new NotSupportedException(command);
      }

      string[] args = Regex.Matches(call.Groups[2].Value, @"@\w+").Select(m => Convert.ToString(ws[m.Value])).ToArray();
      return this.Provider.Call(call.Groups[1].Value, args);
    }
  }

  /// <summary>
  /// One per connection string; Refresh and ChangeTable raise what the server's notices would.
  /// </summary>
  public class DataProvider
  {
    private static readonly Dictionary<string, DataProvider> _providers = new Dictionary<string, DataProvider>();
    private readonly string _folder;

    private DataProvider(string folder)
    {
      this._folder = folder;
    }

    public event Action<object> RefreshData;

    public event Action<object, string> TableChanged;

    public static DataProvider For(string connectionString)
    {
      if (!_providers.TryGetValue(connectionString, out DataProvider provider))
      {
        provider = _providers[connectionString] = new DataProvider(connectionString);
      }

      return provider;
    }

    public void Refresh()
    {
      this.RefreshData?.Invoke(this);
    }

    public void ChangeTable(string tableName)
    {
      this.TableChanged?.Invoke(this, tableName);
    }

    internal DataTable Call(string procedure, string[] args)
    {
      DataRow table = this.Read("Tables.tsv").Select().FirstOrDefault(row => Equals(row["TableName"], args[0]));
      switch (procedure)
      {
        case "sp_getSchemaData":
          return this.Fields(args[0], string.Empty);
        case "sp_getFieldSchemaData":
          return this.Fields(args[0], args[2]);
        case "sp_getPrimaryKeys":
          if (table == null)
          {
            return null;
          }

          DataTable keys = new DataTable();
          keys.Columns.Add("ColumnName");
          foreach (DataRow row in this.Fields(args[0], string.Empty).Select().Where(row => Equals(row["PrimaryKeyField"], true)))
          {
            keys.Rows.Add(row["ColumnName"]);
          }

          return keys;
        case "sp_getTableMetaData":
          DataTable result = new DataTable(args[0]);
          if (table != null)
          {
            result.ExtendedProperties["Description"] = table["Description"] as string;
            result.ExtendedProperties["FileName"] = table["FileName"] as string;
          }

          return result;
      }

      throw new NotSupportedException(procedure);
    }

    /// <summary>
    /// The table's rows of Fields.tsv, only the named field's when field is not empty.
    /// </summary>
    private DataTable Fields(string tableName, string field)
    {
      DataTable all = this.Read("Fields.tsv");
      DataTable result = all.Clone();
      foreach (DataRow row in all.Rows)
      {
        if (Equals(row["BaseTableName"], tableName) && (field.Length == 0 || Equals(row["ColumnName"], field)))
        {
          result.ImportRow(row);
        }
      }

      return result;
    }

    /// <summary>
    /// A header cell is Name or Name:Type (a System type, String when not given); an empty cell is
    /// DBNull.
    /// </summary>
    private DataTable Read(string file)
    {
      string[] lines = File.ReadAllLines(Path.Combine(this._folder, file));
      DataTable result = new DataTable();
      foreach (string header in lines[0].Split('\t'))
      {
        string[] nameType = header.Split(':');
        result.Columns.Add(nameType[0], Type.GetType("System." + (nameType.Length > 1 ? nameType[1] : "String"), true));
      }

      foreach (string line in lines.Skip(1).Where(line => line.Length > 0))
      {
        result.Rows.Add(line.Split('\t').Select((cell, i) => cell.Length == 0 ? DBNull.Value : Convert.ChangeType(cell, result.Columns[i].DataType, CultureInfo.InvariantCulture)).ToArray());
      }

      return result;
    }
  }
}
