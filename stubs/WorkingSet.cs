// Stand-in for Sage.AOF.WorkingSet: the named values that a command's [!string:@Name] parameters
// are filled from.
namespace Sage.AOF
{
  using System.Collections.Generic;

  public class WorkingSet:Dictionary<string, object>
  {
    public void AddValue(string name, object value)
    {
      this[name] = value;
    }
  }
}
