// Stand-in for the Sage.Data.MetaData contracts, whose own assembly is not to be had: the members
// that the classes of src/ implement under their "I... Members" regions.
namespace Sage.Data.MetaData
{
  using System;
  using System.Collections;
  using System.Collections.Specialized;
  using System.Data;

  public delegate void RefreshMetaDataHandler(object sender);

  public interface IAlphaListItem
  {
    string Abbreviation { get; set; }
    string Description { get; set; }
    int Id { get; set; }
  }

  public interface IMetaDataLoader
  {
    IMetaDataTable GetMetaData(string tableName);
    IDataField GetMetaDataField(string fieldSpecification);
    IMetaDataTable GetMetaData(string tableName, object loaderInformation);
    event RefreshMetaDataHandler RefreshMetaData;
  }

  public interface IMetaDataTable
  {
    IDataField this[string field] { get; }
    void GetAllFields(ArrayList fields);
    void GetPrimaryKeys(StringCollection keys);
    string Description { get; }
    string FileName { get; }
    event RefreshMetaDataHandler RefreshMetaData;
  }

  public interface IDataField
  {
    IAlphaListItem this[string Abbr] { get; }
    bool AllowDBNull { get; set; }
    bool AlphaCapitals { get; set; }
    bool AlphaChoice { get; set; }
    bool AlphaOperatorStamp { get; set; }
    bool AlphaRightJustify { get; set; }
    bool AlphaSwitchName { get; set; }
    int AlphaTextType { get; set; }
    bool AuditRequired { get; set; }
    string BaseCatalogName { get; set; }
    string BaseColumnName { get; set; }
    string BaseSchemaName { get; set; }
    string BaseTableName { get; set; }
    int Bytes { get; set; }
    int ClassType { get; set; }
    int ClassNum { get; set; }
    string ColumnName { get; set; }
    string ColumnDescription { get; set; }
    int ColumnOrdinal { get; set; }
    int ColumnSize { get; set; }
    int CorrespondenceCode { get; set; }
    int CountryCode { get; set; }
    bool CustomField { get; set; }
    Type DataType { get; set; }
    bool DateMonthYear { get; set; }
    bool DateStamp { get; set; }
    int DefaultWidth { get; set; }
    int DescriptionBreak { get; set; }
    bool Encrypted { get; set; }
    bool ExtendedEditionOnly { get; set; }
    string FieldName { get; set; }
    string FieldDescription { get; set; }
    int FieldLength { get; set; }
    bool PrimaryKeyField { get; set; }
    bool Formatted { get; set; }
    int InitialValue { get; set; }
    bool IsKeyColumn { get; set; }
    DataSet ListData { get; set; }
    int MinHeadWidth { get; set; }
    bool Miscellaneous { get; set; }
    string FieldType { get; set; }
    bool NoDelete { get; set; }
    bool NoReport { get; set; }
    bool NumericCommas { get; set; }
    int NumericDecimalPlaces { get; set; }
    bool NumericNonZero { get; set; }
    bool NumericPercent { get; set; }
    bool NumericPrintZero { get; set; }
    int NumericScale { get; set; }
    bool NumericSigned { get; set; }
    int NumericSuppressPlaces { get; set; }
    bool NumericTotal { get; set; }
    int NumItems { get; set; }
    bool PluralDescription { get; set; }
    int OdbcOptions { get; set; }
    DbType ProviderType { get; set; }
    bool Required { get; set; }
    int SectionNumber { get; set; }
    int SortFlag { get; set; }
    int FieldId { get; set; }
    int FileId { get; set; }
    bool TimeElapsed { get; set; }
    bool TimeStamp { get; set; }
    bool Verify { get; set; }
    Guid EntityId { get; }
  }
}
