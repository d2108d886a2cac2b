/*
 * Main points the session's core connection, the current accounting and system connections and the
 * accounting.applicationdata root at folders under data, and only then builds a MetaDataLoader.
 * PrintTable writes each table's description, file name, primary key and fields. Main ends by
 * looking up one field by TABLE.FIELD, giving it a two-row code list, and finding a code in that
 * list by its abbreviation.
 */
namespace Sage.Data.CRE.Example
{
  using System;
  using System.Collections;
  using System.Collections.Specialized;
  using System.Data;
  using System.IO;
  using System.Linq;
  using Sage.Configuration;
  using Sage.Data.AOF;
  using Sage.Data.MetaData;

  /// <summary>
  /// Does the host program's part: makes the folders under data/ current, then prints what one
  /// loader reads of them.
  /// </summary>
  public static class Program
  {
    public static void Main()
    {
      // Resolved against the executable's folder, not the working directory, so the program finds
      // data from any current directory.
      string data = Path.Combine(AppContext.BaseDirectory, "data");
      // GetCRESession returns one shared session, so this core connection is seen by every later
      // caller in the process.
      CRESessionFactory.GetCRESession().CoreConnection = new ConnectionInfo(Path.Combine(data, "core"));
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(Path.Combine(data, "accounting")));
      CurrentConnectionInfo.SetSystemInfo(new ConnectionInfo(Path.Combine(data, "system")));
      // Fields read their EntityId mapping files through this root. The tests break EntityId by
      // pointing the root at a folder that lacks those files.
      PathRegistrar.RegisterRoot("accounting.applicationdata", data);

      MetaDataLoader loader = new MetaDataLoader();
      PrintTable("QXM_REPORT", loader.GetMetaData("QXM_REPORT"));
      PrintTable("ARM_CUSTOMER", loader.GetMetaData("ARM_CUSTOMER"));
      PrintTable("ARM_INVOICE", loader.GetMetaData("ARM_INVOICE"));
      // The tests expect COMPANIES to give null when looked up by name alone, so the system
      // connection is named here.
      PrintTable("COMPANIES", loader.GetMetaData("COMPANIES", MetaDataLoader.ConnectionType.LegacySystemConnection));

      IDataField status = loader.GetMetaDataField("ARM_CUSTOMER.STATUS");
      Console.WriteLine($"ARM_CUSTOMER.STATUS: {status.FieldDescription}, EntityId {status.EntityId}");
      Console.WriteLine($"ARM_CUSTOMER.NOFIELD: {(loader.GetMetaDataField("ARM_CUSTOMER.NOFIELD") == null ? "no such field" : "found")}");

      DataTable codes = new DataTable();
      codes.Columns.Add("Id", typeof(int));
      codes.Columns.Add("Abbreviation");
      codes.Columns.Add("Description");
      codes.Rows.Add(1, "A", "Active");
      codes.Rows.Add(2, "I", "Inactive");
      // The field's indexer finds a row of this list by its Abbreviation column. The tests expect
      // null for an abbreviation that is not in the list.
      status.ListData = new DataSet();
      status.ListData.Tables.Add(codes);
      IAlphaListItem item = status["I"];
      Console.WriteLine($"STATUS code I: {item.Id} {item.Abbreviation} {item.Description}");
    }

    /// <summary>
    /// GetPrimaryKeys and GetAllFields append to the collections they are given, so new empty ones
    /// hold only this table's entries. The tests expect GetPrimaryKeys to throw DataException for a
    /// table that is not in the folder.
    /// </summary>
    private static void PrintTable(string tableName, IMetaDataTable table)
    {
      StringCollection keys = new StringCollection();
      table.GetPrimaryKeys(keys);
      Console.WriteLine($"{tableName}: {table.Description}, file {table.FileName}, primary key {string.Join(", ", keys.Cast<string>())}");

      ArrayList fields = new ArrayList();
      table.GetAllFields(fields);
      foreach (IDataField field in fields)
      {
        Console.WriteLine($"  {field.ColumnName} {field.DataType} {field.FieldDescription}");
      }
    }
  }
}
