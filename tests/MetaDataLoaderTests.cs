/*
 * The tests run MetaDataLoader over the example data folders, with parallel runs turned off
 * because the session, the current connections, the path roots and the table cache are all
 * process-wide. The constructor resets all of them before each test. Tests that change data copy a
 * folder with CopyOf, point a connection at the copy and edit its .tsv files. They then raise
 * Refresh or ChangeTable on the stub DataProvider. DataProvider.For keeps one provider per
 * connection string, so a provider reached through a fresh DataAccessor is the same one whose
 * events the loader is expected to see.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sage.Data.CRE.Tests
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Data;
  using System.IO;
  using System.Linq;
  using Sage.Configuration;
  using Sage.Data.AOF;
  using Sage.Data.MetaData;
  using Xunit;
  using ConnectionType = Sage.Data.CRE.MetaDataLoader.ConnectionType;

  /// <summary>
  /// Runs the loader on example/data as a host program would; broken data lives in copies under
  /// the temporary folder. The table cache and current connections are process-wide.
  /// </summary>
  public class MetaDataLoaderTests:IDisposable
  {
    /// <summary>
    /// Resolved against the test binary's folder, as the example program does.
    /// </summary>
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// Temporary folders made by CopyOf. xUnit builds a new instance for each test and disposes it
    /// afterwards, so each test's copies last only for that test.
    /// </summary>
    private readonly List<string> _copies = new List<string>();
    private readonly MetaDataLoader _loader = new MetaDataLoader();

    public MetaDataLoaderTests()
    {
      CRESessionFactory.GetCRESession().CoreConnection = new ConnectionInfo(Path.Combine(Data, "core"));
      CRESessionFactory.GetCRESession().CompanyDataFolderConnection = null;
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(Path.Combine(Data, "accounting")));
      CurrentConnectionInfo.SetSystemInfo(new ConnectionInfo(Path.Combine(Data, "system")));
      // These two estimating connections reuse the accounting and core folders, which the theory
      // rows for ARM_INVOICE and QXM_REPORT rely on.
      CurrentConnectionInfo.SetEstimatingEstimateInfo(new ConnectionInfo(Path.Combine(Data, "accounting")));
      CurrentConnectionInfo.SetEstimatingDatabaseInfo(new ConnectionInfo(Path.Combine(Data, "core")));
      PathRegistrar.RegisterRoot("accounting.applicationdata", Data);
    }

    public void Dispose()
    {
      this._copies.ForEach(copy => Directory.Delete(copy, true));
    }

    /// <summary>
    /// Each row picks a table that is found through the folder its connection type resolves to
    /// under the constructor's settings. UseHeuristics is expected to find ARM_CUSTOMER by itself.
    /// </summary>
    [Theory]
    [InlineData("QXM_REPORT", ConnectionType.CoreConnection, "Report definitions")]
    [InlineData("ARM_CUSTOMER", ConnectionType.AccountingDataFolderConnection, "Customers")]
    [InlineData("ARM_INVOICE", ConnectionType.EstimatingEstimateConnection, "Invoices")]
    [InlineData("QXM_REPORT", ConnectionType.EstimatingDatabaseConnection, "Report definitions")]
    [InlineData("COMPANIES", ConnectionType.LegacySystemConnection, "Companies")]
    [InlineData("ARM_CUSTOMER", ConnectionType.UseHeuristics, "Customers")]
    public void GetMetaData_ReadsTheConnectionOfItsType(string tableName, ConnectionType type, string description)
    {
      Assert.Equal(description, this._loader.GetMetaData(tableName, type).Description);
    }

    [Fact]
    public void GetMetaData_SharesOneTablePerConnectionStringAndGivesNullForNoName()
    {
      // A second loader gets the very same object, so the cache is keyed by connection string, not
      // held per loader. Moving the accounting info to a copy changes the string, which gives a
      // new table.
      IMetaDataTable table = this._loader.GetMetaData("ARM_CUSTOMER", ConnectionType.AccountingDataFolderConnection);
      Assert.Same(table, new MetaDataLoader().GetMetaData("ARM_CUSTOMER", ConnectionType.AccountingDataFolderConnection));
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(this.CopyOf("accounting")));
      Assert.NotSame(table, this._loader.GetMetaData("ARM_CUSTOMER", ConnectionType.AccountingDataFolderConnection));
      Assert.Null(this._loader.GetMetaData(null, ConnectionType.CoreConnection));
      Assert.Null(this._loader.GetMetaData(string.Empty, ConnectionType.CoreConnection));
    }

    [Fact]
    public void GetMetaData_PrefersTheSessionsCompanyDataFolder()
    {
      // The accounting info also moves to a separate, unedited copy, so "Company customers" can
      // only come from the session's company folder.
      string company = this.CopyOf("accounting");
      Edit(company, "Tables.tsv", "Customers", "Company customers");
      CRESessionFactory.GetCRESession().CompanyDataFolderConnection = new ConnectionInfo(company);
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(this.CopyOf("accounting")));
      Assert.Equal("Company customers", this._loader.GetMetaData("ARM_CUSTOMER").Description);
    }

    [Theory]
    [InlineData("QXM_REPORT", "Report definitions")]
    [InlineData("ARM_INVOICE", "Invoices")]
    [InlineData("COMPANIES", null)]
    [InlineData("AR_INVOICE", null)]
    public void GetMetaData_ByNameAloneFollowsTheUnderscoreAndQxm(string tableName, string description)
    {
      Assert.Equal(description, this._loader.GetMetaData(tableName)?.Description);
    }

    [Fact]
    public void GetMetaData_ByLoaderInformationTakesATypeOrItsName()
    {
      // Loader information may be the enum boxed as an object or its name as a string. An unknown
      // name or a plain int gives null.
      Assert.Equal("Companies", this._loader.GetMetaData("COMPANIES", (object)ConnectionType.LegacySystemConnection).Description);
      Assert.Equal("Companies", this._loader.GetMetaData("COMPANIES", "LegacySystemConnection").Description);
      Assert.Null(this._loader.GetMetaData("COMPANIES", "NoSuchConnection"));
      Assert.Null(this._loader.GetMetaData("COMPANIES", 4));
    }

    [Fact]
    public void GetMetaDataField_ReadsTableDotField()
    {
      Assert.Equal("Customer name", this._loader.GetMetaDataField("ARM_CUSTOMER.NAME").FieldDescription);
      Assert.Null(this._loader.GetMetaDataField(string.Empty));
      // A specification with no dot gives null, as the empty one does.
      Assert.Null(this._loader.GetMetaDataField("ARM_CUSTOMER"));
    }

    /// <summary>
    /// Checks that the schema row's cells arrive converted to int, bool, Type and DbType.
    /// </summary>
    [Fact]
    public void Field_IsFilledFromItsSchemaRow()
    {
      IDataField field = this._loader.GetMetaData("ARM_CUSTOMER")["STATUS"];
      Assert.Equal(10, field.FieldId);
      Assert.True(field.AlphaChoice);
      Assert.Equal(101, field.CorrespondenceCode);
      Assert.Equal(typeof(string), field.DataType);
      Assert.Equal(DbType.String, field.ProviderType);
    }

    [Fact]
    public void Field_WithATypeNameThatDoesNotResolveHasNoDataType()
    {
      // CopyOf replaces the decimal type name in Fields.tsv with one that does not resolve.
      // ProviderType still comes out as Decimal, so it is not taken from that type name.
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(this.CopyOf("accounting", "System.Decimal", "System.NoSuchType")));
      IDataField field = this._loader.GetMetaData("ARM_INVOICE")["AMOUNT"];
      Assert.Null(field.DataType);
      Assert.Equal(DbType.Decimal, field.ProviderType);
    }

    [Fact]
    public void Field_NotFoundOrFoundTwiceStaysBadUntilARefresh()
    {
      string folder = this.CopyOf("accounting");
      string fields = Path.Combine(folder, "Fields.tsv");
      string original = File.ReadAllText(fields);
      // Appends a second copy of the NAME row, so NAME then matches two rows.
      File.AppendAllText(fields, original.Split('\n').First(line => line.Contains("\tNAME\t")) + "\n");
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(folder));
      IMetaDataTable table = this._loader.GetMetaData("ARM_CUSTOMER");

      Assert.Null(table["NOFIELD"]);
      // A field that matches two rows gives null, as one that matches none does, and that null
      // stays cached.
      Assert.Null(table["NAME"]);
      File.WriteAllText(fields, original);
      new DataAccessor(new ConnectionInfo(folder)).Provider.ChangeTable("CTL_TS_SECTIONS");
      Assert.Null(table["NAME"]);
      new DataAccessor(new ConnectionInfo(folder)).Provider.Refresh();
      Assert.Equal("Customer name", table["NAME"].FieldDescription);
    }

    [Fact]
    public void Field_WhoseRowFailsIsLogged()
    {
      string folder = this.CopyOf("accounting");
      string fields = Path.Combine(folder, "Fields.tsv");
      // Every line gains one column: a String header and an "x" cell. The stub still reads the
      // file, so the logged "Column Count Mismatch" comes from the loader, which is expected to
      // give null for the field.
      File.WriteAllLines(fields, File.ReadAllLines(fields).Select((line, i) => line + (i == 0 ? "\tExtra:String" : "\tx")));
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(folder));
      IMetaDataTable table = this._loader.GetMetaData("ARM_CUSTOMER");
      Assert.Contains("Column Count Mismatch", ErrorsOf(() => Assert.Null(table["NAME"])));
    }

    [Fact]
    public void GetAllFields_AppendsInFieldIdOrder()
    {
      ArrayList fields = new ArrayList { "first" };
      this._loader.GetMetaData("ARM_CUSTOMER").GetAllFields(fields);
      // The existing "first" entry is kept, and the fields follow it in FieldId order.
      Assert.Equal(new[] { "first", "CUSTOMER_ID", "NAME", "STATUS" }, fields.Cast<object>().Select(f => f as string ?? ((IDataField)f).ColumnName));
    }

    [Fact]
    public void GetPrimaryKeys_AppendsKeysLoadedOnceAndFailsForAnUnknownTable()
    {
      string folder = this.CopyOf("accounting");
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(folder));
      IMetaDataTable table = this._loader.GetMetaData("ARM_INVOICE");
      StringCollection keys = new StringCollection { "first" };
      table.GetPrimaryKeys(keys);
      // The stub reads Fields.tsv on each call, so the second INVOICE_NO proves the keys come from
      // a cache loaded on the first call.
      File.Delete(Path.Combine(folder, "Fields.tsv"));
      table.GetPrimaryKeys(keys);
      Assert.Equal(new[] { "first", "INVOICE_NO", "INVOICE_NO" }, keys.Cast<string>());
      // ARM_NOTABLE still gives a table object. The stub returns null keys for a table missing
      // from Tables.tsv, and the loader is expected to turn that into DataException.
      Assert.Throws<DataException>(() => this._loader.GetMetaData("ARM_NOTABLE").GetPrimaryKeys(keys));
    }

    [Fact]
    public void Table_HasDescriptionAndFileName()
    {
      IMetaDataTable table = this._loader.GetMetaData("ARM_INVOICE");
      Assert.Equal("Invoices", table.Description);
      Assert.Equal("INVOICE.DAT", table.FileName);
    }

    [Fact]
    public void Refresh_EmptiesTheCachesAndTellsTableAndLoader()
    {
      string folder = this.CopyOf("accounting");
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(folder));
      IMetaDataTable table = this._loader.GetMetaData("ARM_CUSTOMER");
      List<object> senders = new List<object>();
      // Three subscribers in all: the table, this loader and the other loader.
      table.RefreshMetaData += senders.Add;
      this._loader.RefreshMetaData += senders.Add;
      MetaDataLoader other = new MetaDataLoader();
      other.GetMetaData("ARM_CUSTOMER");
      // The other loader asks twice, yet the expected list holds exactly one entry per subscriber.
      // Each one is raised once with the provider as sender.
      other.GetMetaData("ARM_CUSTOMER");
      other.RefreshMetaData += senders.Add;
      Assert.Equal("Customer name", table["NAME"].FieldDescription);
      Assert.Equal("Customers", table.Description);

      Edit(folder, "Fields.tsv", "Customer name", "Client name");
      Edit(folder, "Tables.tsv", "Customers", "Clients");
      DataProvider provider = new DataAccessor(new ConnectionInfo(folder)).Provider;
      // Both the field description from Fields.tsv and the table description from Tables.tsv are
      // expected to be read again after this.
      provider.Refresh();
      Assert.Equal("Client name", table["NAME"].FieldDescription);
      Assert.Equal("Clients", table.Description);
      Assert.Equal(new object[] { provider, provider, provider }, senders);
    }

    [Fact]
    public void TableChanged_EmptiesTheFieldCacheForSectionTablesOnly()
    {
      string folder = this.CopyOf("accounting");
      CurrentConnectionInfo.SetAccountingInfo(new ConnectionInfo(folder));
      IMetaDataTable table = this._loader.GetMetaData("ARM_CUSTOMER");
      Assert.Equal("Customer name", table["NAME"].FieldDescription);
      Edit(folder, "Fields.tsv", "Customer name", "Client name");
      DataProvider provider = new DataAccessor(new ConnectionInfo(folder)).Provider;

      // A change to the table itself does not clear the field cache; only a sections table such as
      // FLD_TS_SECTIONS does.
      provider.ChangeTable("ARM_CUSTOMER");
      Assert.Equal("Customer name", table["NAME"].FieldDescription);
      provider.ChangeTable("FLD_TS_SECTIONS");
      Assert.Equal("Client name", table["NAME"].FieldDescription);
    }

    [Fact]
    public void Description_AndFileName_OfADataTable()
    {
      DataTable table = new DataTable("ARM_CUSTOMER");
      // With no extended properties, Description falls back to the table name and FileName to an
      // empty string.
      Assert.Equal("ARM_CUSTOMER", MetaDataLoader.Description(table));
      Assert.Equal(string.Empty, MetaDataLoader.FileName(table));
      table.ExtendedProperties["Description"] = "Customers";
      table.ExtendedProperties["FileName"] = "CUSTOMER.DAT";
      Assert.Equal("Customers", MetaDataLoader.Description(table));
      Assert.Equal("CUSTOMER.DAT", MetaDataLoader.FileName(table));
    }

    [Fact]
    public void Field_FindsACodeListItemByAbbreviation()
    {
      DataTable codes = new DataTable();
      codes.Columns.Add("Id", typeof(int));
      codes.Columns.Add("Abbreviation");
      codes.Columns.Add("Description");
      codes.Rows.Add(1, "A", "Active");
      codes.Rows.Add(2, "O'K", "On hold");
      IDataField field = this._loader.GetMetaDataField("ARM_CUSTOMER.STATUS");
      field.ListData = new DataSet();
      field.ListData.Tables.Add(codes);

      // An abbreviation that holds a single quote is still found.
      IAlphaListItem item = field["O'K"];
      Assert.Equal((2, "O'K", "On hold"), (item.Id, item.Abbreviation, item.Description));
      Assert.Null(field["Z"]);
    }

    [Fact]
    public void EntityId_MapsTheCorrespondenceCode()
    {
      // Another reader holding the mapping files open does not block this one.
      using (File.OpenRead(Path.Combine(Data, "metadata", "EntityFieldCodeMapping.sch")))
      using (File.OpenRead(Path.Combine(Data, "metadata", "EntityFieldCodeMapping.dta")))
      {
        Assert.Equal(Guid.Parse("5d1f6a3e-8c2b-4e7a-9f10-2b6c4d8e1a01"), this._loader.GetMetaDataField("ARM_CUSTOMER.STATUS").EntityId);
      }

      // A field with no mapping gives Guid.Empty rather than throwing.
      Assert.Equal(Guid.Empty, this._loader.GetMetaDataField("ARM_CUSTOMER.NAME").EntityId);
    }

    [Fact]
    public void EntityId_WithoutTheMappingFileIsLoggedAndRethrown()
    {
      // The field is fetched before the root moves, so EntityId is read at property access, after
      // the mapping files have become unreachable.
      IDataField field = this._loader.GetMetaDataField("ARM_CUSTOMER.STATUS");
      PathRegistrar.RegisterRoot("accounting.applicationdata", this.CopyOf("core"));
      // ThrowsAny accepts any IOException subclass, such as a file-not-found error. The log must
      // name the missing schema file.
      Assert.Contains("EntityFieldCodeMapping.sch", ErrorsOf(() => Assert.ThrowsAny<IOException>(() => field.EntityId)));
    }

    private static void Edit(string folder, string file, string oldText, string newText)
    {
      string path = Path.Combine(folder, file);
      File.WriteAllText(path, File.ReadAllText(path).Replace(oldText, newText));
    }

    /// <summary>
    /// Swaps standard error, where the stub EventLogger writes, for a StringWriter. The finally
    /// block restores it even when the action's assertion throws. This works only because tests
    /// never run in parallel.
    /// </summary>
    private static string ErrorsOf(Action action)
    {
      TextWriter error = Console.Error;
      StringWriter log = new StringWriter();
      Console.SetError(log);
      try
      {
        action();
      }
      finally
      {
        Console.SetError(error);
      }

      return log.ToString();
    }

    /// <summary>
    /// Copies a folder of example/data, with an optional text change to its Fields.tsv.
    /// </summary>
    private string CopyOf(string folder, string oldText = null, string newText = null)
    {
      // Each copy gets a unique folder, so its path, and with it the connection string and the
      // cached table and provider, differs from the original. Only top-level files are copied, not
      // subfolders.
      string copy = Directory.CreateTempSubdirectory().FullName;
      this._copies.Add(copy);
      foreach (string file in Directory.GetFiles(Path.Combine(Data, folder)))
      {
        File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
      }

      // Only Fields.tsv is edited; Tables.tsv is copied unchanged.
      if (oldText != null)
      {
        Edit(copy, "Fields.tsv", oldText, newText);
      }

      return copy;
    }
  }
}
