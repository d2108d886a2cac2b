/*
 * Builds one field's description by copying each column of a schema row into the public property
 * with the same name through reflection, and answers pick-list and entity lookups for that field.
 * MetaDataTable creates these from the rows its schema procedures return. Pick-list data is
 * attached later through SetList and feeds the string indexer, which wraps a matching row in a new
 * AlphaListItem. EntityId reads an XML schema and data file from the metadata folder on each
 * access and matches the field's CorrespondenceCode. The remaining members are plain stored
 * values.
 */
namespace Sage.Data.CRE
{
  using System;
  using System.Data;
  using System.IO;
  using System.Reflection;
  using Sage.Configuration;
  using Sage.Data.MetaData;
  using Sage.Diagnostics;

  internal class DataField:MarshalByRefObject, IDataField
  {
    public DataField(DataRow row)
    {
      // The row must have exactly as many columns as this class has public properties, less two.
      // Any other count throws before a single value is copied, so adding or removing a public
      // property here changes which schema rows are accepted. For example, with 62 public
      // properties the row must have 60 columns.
      int propCount = this.GetType().GetProperties().Length - 2;
      if (propCount != row.Table.Columns.Count)
      {
        throw new DataException($"Column Count Mismatch.  Expected {propCount}, but there are {row.Table.Columns.Count} columns.");
      }

      // A column with no property of that exact name is skipped because GetProperty returns null,
      // so the count check above is the only guard against misnamed columns.
      foreach (DataColumn col in row.Table.Columns)
      {
        var prop = this.GetType().GetProperty(col.ColumnName);
        if (prop != null)
        {
          // The order of the branches matters: DbType and Type conversions are tried first, then
          // DBNull handling, then a general Convert.ChangeType. A DbType value stored as text or
          // as a number is parsed case-insensitively by name. Enum.Parse throws on an unknown
          // name, and also on DBNull because it becomes an empty string, and that aborts the whole
          // constructor.
          if ((prop.PropertyType == typeof(DbType)) && !(row[col] is DbType))
          {
            prop.SetValue(this, Enum.Parse(typeof(DbType), row[col].ToString(), true), null);
          }
          else if ((prop.PropertyType == typeof(Type)) && (row[col] is string))
          {
            // Type.GetType resolves the type name held in the string and returns null, without
            // throwing, when the name cannot be resolved, so DataType can end up null.
            prop.SetValue(this, Type.GetType(row[col].ToString()), null);
          }
          else if (row[col] is DBNull && prop.PropertyType == typeof(int))
          {
            // Int properties receive 0 for DBNull explicitly rather than through the null path
            // below.
            prop.SetValue(this, 0, null);
          }
          else if (row[col] is DBNull)
          {
            // Reflection sets the default for null, so a DBNull flag column reads as false.
            prop.SetValue(this, null, null);
          }
          else
          {
            // A Type property whose value is already a Type object is assigned directly. Every
            // other value goes through Convert.ChangeType, which throws when it cannot convert,
            // for example a non-numeric string for an int property.
            if (prop.PropertyType != typeof(Type))
            {
              prop.SetValue(this, Convert.ChangeType(row[col], prop.PropertyType), null);
            }
            else
            {
              prop.SetValue(this, row[col], null);
            }
          }
        }
      }
    }

    /// <summary>
    /// Attaches the pick-list data set that the string indexer searches. The indexer dereferences
    /// ListData, so this method or the ListData setter must run before the first lookup.
    /// </summary>
    public void SetList(DataSet list)
    {
      this.ListData = list;
    }

    #region IDataField Members

    /// <summary>
    /// Searches only the first table of ListData and returns the first row whose Abbreviation
    /// equals the argument. Single quotes are doubled so the value stays one literal inside the
    /// Select filter; for example, O'Neil becomes Abbreviation='O''Neil'. A null argument searches
    /// for an empty abbreviation. The result is null when the data set has no tables or no row
    /// matches. Each call builds a new AlphaListItem.
    /// </summary>
    public IAlphaListItem this[string Abbr]
    {
      get
      {
        AlphaListItem item = null;
        if (this.ListData.Tables.Count > 0)
        {
          DataRow[] itemRow = this.ListData.Tables[0].Select($"Abbreviation='{(Abbr ?? string.Empty).Replace("'", "''")}'");
          if (itemRow.Length > 0)
          {
            item = new AlphaListItem(itemRow[0]);
          }
        }

        return item;
      }
    }

    public bool AllowDBNull
    {
      get => this._AllowDBNull;

      set => this._AllowDBNull = value;
    }

    public bool AlphaCapitals
    {
      get => this._AlphaCapitals;

      set => this._AlphaCapitals = value;
    }

    public bool AlphaChoice
    {
      get => this._AlphaChoice;

      set => this._AlphaChoice = value;
    }

    public bool AlphaOperatorStamp
    {
      get => this._AlphaOperatorStamp;

      set => this._AlphaOperatorStamp = value;
    }

    public bool AlphaRightJustify
    {
      get => this._AlphaRightJustify;

      set => this._AlphaRightJustify = value;
    }

    public bool AlphaSwitchName
    {
      get => this._AlphaSwitchName;

      set => this._AlphaSwitchName = value;
    }

    public int AlphaTextType
    {
      get => this._AlphaTextType;

      set => this._AlphaTextType = value;
    }

    public bool AuditRequired
    {
      get => this._AuditRequired;

      set => this._AuditRequired = value;
    }

    public string BaseCatalogName
    {
      get => this._BaseCatalogName;

      set => this._BaseCatalogName = value;
    }

    public string BaseColumnName
    {
      get => this._BaseColumnName;

      set => this._BaseColumnName = value;
    }

    public string BaseSchemaName
    {
      get => this._BaseSchemaName;

      set => this._BaseSchemaName = value;
    }

    public string BaseTableName
    {
      get => this._BaseTableName;

      set => this._BaseTableName = value;
    }

    public int Bytes
    {
      get => this._Bytes;

      set => this._Bytes = value;
    }

    public int ClassType
    {
      get => this._ClassType;

      set => this._ClassType = value;
    }

    public int ClassNum
    {
      get => this._ClassNum;

      set => this._ClassNum = value;
    }

    public string ColumnName
    {
      get => this._ColumnName;

      set => this._ColumnName = value;
    }

    public string ColumnDescription
    {
      get => this._ColumnDescription;

      set => this._ColumnDescription = value;
    }

    public int ColumnOrdinal
    {
      get => this._ColumnOrdinal;

      set => this._ColumnOrdinal = value;
    }

    public int ColumnSize
    {
      get => this._ColumnSize;

      set => this._ColumnSize = value;
    }

    public int CorrespondenceCode
    {
      get => this._CorrespondenceCode;

      set => this._CorrespondenceCode = value;
    }

    public int CountryCode
    {
      get => this._CountryCode;

      set => this._CountryCode = value;
    }

    public bool CustomField
    {
      get => this._CustomField;

      set => this._CustomField = value;
    }

    /// <summary>
    /// Filled in the constructor from a type-name string, so it stays null when that name did not
    /// resolve.
    /// </summary>
    public Type DataType
    {
      get => this._DataType;

      set => this._DataType = value;
    }

    public bool DateMonthYear
    {
      get => this._DateMonthYear;

      set => this._DateMonthYear = value;
    }

    public bool DateStamp
    {
      get => this._DateStamp;

      set => this._DateStamp = value;
    }

    public int DefaultWidth
    {
      get => this._DefaultWidth;

      set => this._DefaultWidth = value;
    }

    public int DescriptionBreak
    {
      get => this._DescriptionBreak;

      set => this._DescriptionBreak = value;
    }

    public bool Encrypted
    {
      get => this._Encrypted;

      set => this._Encrypted = value;
    }

    public bool ExtendedEditionOnly
    {
      get => this._ExtendedEditionOnly;

      set => this._ExtendedEditionOnly = value;
    }

    public string FieldName
    {
      get => this._FieldName;

      set => this._FieldName = value;
    }

    public string FieldDescription
    {
      get => this._FieldDescription;

      set => this._FieldDescription = value;
    }

    public int FieldLength
    {
      get => this._FieldLength;

      set => this._FieldLength = value;
    }

    public bool PrimaryKeyField
    {
      get => this._PrimaryKeyField;

      set => this._PrimaryKeyField = value;
    }

    public bool Formatted
    {
      get => this._Formatted;

      set => this._Formatted = value;
    }

    public int InitialValue
    {
      get => this._InitialValue;

      set => this._InitialValue = value;
    }

    public bool IsKeyColumn
    {
      get => this._IsKeyColumn;

      set => this._IsKeyColumn = value;
    }

    /// <summary>
    /// The constructor does not set this unless the row has a ListData column; it is normally
    /// supplied through SetList.
    /// </summary>
    public DataSet ListData
    {
      get => this._ListData;

      set => this._ListData = value;
    }

    public int MinHeadWidth
    {
      get => this._MinHeadWidth;

      set => this._MinHeadWidth = value;
    }

    public bool Miscellaneous
    {
      get => this._Miscellaneous;

      set => this._Miscellaneous = value;
    }

    public string FieldType
    {
      get => this._FieldType;

      set => this._FieldType = value;
    }

    public bool NoDelete
    {
      get => this._NoDelete;

      set => this._NoDelete = value;
    }

    public bool NoReport
    {
      get => this._NoReport;

      set => this._NoReport = value;
    }

    public bool NumericCommas
    {
      get => this._NumericCommas;

      set => this._NumericCommas = value;
    }

    public int NumericDecimalPlaces
    {
      get => this._NumericDecimalPlaces;

      set => this._NumericDecimalPlaces = value;
    }

    public bool NumericNonZero
    {
      get => this._NumericNonZero;

      set => this._NumericNonZero = value;
    }

    public bool NumericPercent
    {
      get => this._NumericPercent;

      set => this._NumericPercent = value;
    }

    public bool NumericPrintZero
    {
      get => this._NumericPrintZero;

      set => this._NumericPrintZero = value;
    }

    public int NumericScale
    {
      get => this._NumericScale;

      set => this._NumericScale = value;
    }

    public bool NumericSigned
    {
      get => this._NumericSigned;

      set => this._NumericSigned = value;
    }

    public int NumericSuppressPlaces
    {
      get => this._NumericSuppressPlaces;

      set => this._NumericSuppressPlaces = value;
    }

    public bool NumericTotal
    {
      get => this._NumericTotal;

      set => this._NumericTotal = value;
    }

    public int NumItems
    {
      get => this._NumItems;

      set => this._NumItems = value;
    }

    public bool PluralDescription
    {
      get => this._PluralDescription;

      set => this._PluralDescription = value;
    }

    public int OdbcOptions
    {
      get => this._OdbcOptions;

      set => this._OdbcOptions = value;
    }

    /// <summary>
    /// Set in the constructor by parsing the column's text as a DbType member name, ignoring case.
    /// </summary>
    public DbType ProviderType
    {
      get => this._ProviderType;

      set => this._ProviderType = value;
    }

    public bool Required
    {
      get => this._Required;

      set => this._Required = value;
    }

    public int SectionNumber
    {
      get => this._SectionNumber;

      set => this._SectionNumber = value;
    }

    public int SortFlag
    {
      get => this._SortFlag;

      set => this._SortFlag = value;
    }

    public int FieldId
    {
      get => this._FieldId;

      set => this._FieldId = value;
    }

    public int FileId
    {
      get => this._FileId;

      set => this._FileId = value;
    }

    public bool TimeElapsed
    {
      get => this._TimeElapsed;

      set => this._TimeElapsed = value;
    }

    public bool TimeStamp
    {
      get => this._TimeStamp;

      set => this._TimeStamp = value;
    }

    public bool Verify
    {
      get => this._Verify;

      set => this._Verify = value;
    }

    /// <summary>
    /// Computed on every read and never cached, so each access reads both files. It loads the
    /// mapping schema and then the mapping data into a new DataTable. It returns the EntityId of
    /// the first row whose FieldCode equals CorrespondenceCode, or Guid.Empty when no row matches.
    /// </summary>
    public Guid EntityId
    {
      get
      {
        Guid result = Guid.Empty;
        DataTable dtEntityMapping = new DataTable();
        // Both files are resolved in the same metadata folder. The schema is read first so the
        // table has typed columns before ReadXml fills it, and the Guid cast below relies on
        // EntityId being typed as Guid by that schema.
        string xmlMappingStoragePath = Path.Combine(PathRegistrar.ResolveUrl("tspath://accounting.applicationdata/metadata"), "EntityFieldCodeMapping.dta");
        string xmlMappingStoragePathSchema = Path.Combine(PathRegistrar.ResolveUrl("tspath://accounting.applicationdata/metadata"), "EntityFieldCodeMapping.sch");

        try
        {
          using (Stream xmlMappingStoragePathSchemaStream = File.OpenRead(xmlMappingStoragePathSchema))
          {
            dtEntityMapping.ReadXmlSchema(xmlMappingStoragePathSchemaStream);

            try
            {
              using (Stream xmlMappingStoragePathStm = File.OpenRead(xmlMappingStoragePath))
              {
                dtEntityMapping.ReadXml(xmlMappingStoragePathStm);

                // The filter compares against the integer's text; for example, a
                // CorrespondenceCode of 42 gives FieldCode=42.
                string filter = $"FieldCode={this.CorrespondenceCode}";
                DataRow[] rows = dtEntityMapping.Select(filter);
                if (rows.Length > 0)
                {
                  result = (Guid)rows[0]["EntityId"];
                }
              }
            }
            catch (Exception ex)
            {
              // Each failure is logged and rethrown. An error inside this inner block is logged by
              // both handlers before it reaches the caller.
              EventLogger.LogException(ex);
              throw;
            }
          }
        }
        catch (Exception ex)
        {
          EventLogger.LogException(ex);
          throw;
        }

        return result;
      }
    }

    #endregion

    #region protected members

    #region data members

    /// <summary>
    /// Backing fields for the properties above. The constructor fills them through the properties,
    /// not directly.
    /// </summary>
    protected bool _AllowDBNull;
    protected bool _AlphaCapitals;
    protected bool _AlphaChoice;
    protected bool _AlphaOperatorStamp;
    protected bool _AlphaRightJustify;
    protected bool _AlphaSwitchName;
    protected int _AlphaTextType;
    protected bool _AuditRequired;
    protected string _BaseCatalogName;
    protected string _BaseColumnName;
    protected string _BaseSchemaName;
    protected string _BaseTableName;
    protected int _Bytes;
    protected string _ColumnName;
    protected string _ColumnDescription;
    protected int _ColumnOrdinal;
    protected int _ColumnSize;
    /// <summary>
    /// Matched against the FieldCode column of the mapping file by EntityId.
    /// </summary>
    protected int _CorrespondenceCode;
    protected int _CountryCode;
    protected bool _CustomField;
    protected Type _DataType;
    protected bool _DateMonthYear;
    protected bool _DateStamp;
    protected int _DefaultWidth;
    protected int _DescriptionBreak;
    protected bool _Encrypted;
    protected bool _ExtendedEditionOnly;
    protected string _FieldName;
    protected string _FieldDescription;
    protected int _FieldLength;
    protected bool _Formatted;
    protected int _OdbcOptions;
    protected int _ClassType;
    protected int _ClassNum;
    protected bool _PrimaryKeyField;
    protected int _InitialValue;
    protected bool _IsKeyColumn;
    protected DataSet _ListData;
    protected int _MinHeadWidth;
    protected bool _Miscellaneous;
    protected string _FieldType;
    protected bool _NoDelete;
    protected bool _NoReport;
    protected bool _NumericCommas;
    protected int _NumericDecimalPlaces;
    protected bool _NumericNonZero;
    protected bool _NumericPercent;
    protected bool _NumericPrintZero;
    protected int _NumericScale;
    protected bool _NumericSigned;
    protected int _NumericSuppressPlaces;
    protected bool _NumericTotal;
    protected int _NumItems;
    protected bool _PluralDescription;
    protected DbType _ProviderType;
    protected bool _Required;
    protected int _SectionNumber;
    protected int _SortFlag;
    protected int _FieldId;
    protected int _FileId;
    protected bool _TimeElapsed;
    protected bool _TimeStamp;
    protected bool _Verify;
    protected Guid _EntityId;

    #endregion

    #endregion
  }
}
