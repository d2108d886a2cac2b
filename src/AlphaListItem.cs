/*
 * Holds one entry of a field's pick list, copied from a data row's Id, Abbreviation and
 * Description columns; as a MarshalByRefObject it is used through a proxy when passed across an
 * AppDomain boundary.
 */
namespace Sage.Data.CRE
{
  using System;
  using System.Data;
  using Sage.Data.MetaData;

  public class AlphaListItem:MarshalByRefObject, IAlphaListItem
  {
    public AlphaListItem(DataRow row)
    {
      // Convert.ToInt32 throws when Id is DBNull or not numeric, while the two text columns turn
      // DBNull into an empty string through ToString.
      this._id = Convert.ToInt32(row["Id"]);
      this._abbreviation = row["Abbreviation"].ToString();
      this._description = row["Description"].ToString();
    }

    #region IAlphaListItem Members

    public string Abbreviation
    {
      get => this._abbreviation;

      set => this._abbreviation = value;
    }

    public string Description
    {
      get => this._description;

      set => this._description = value;
    }

    public int Id
    {
      get => this._id;

      set => this._id = value;
    }

    #endregion

    #region protected members

    #region data members

    protected string _abbreviation;
    protected string _description;
    protected int _id;

    #endregion
      
    #endregion
  }
}
