// Stand-in for Sage.Diagnostics.EventLogger: the event log is standard error here.
namespace Sage.Diagnostics
{
  using System;

  public static class EventLogger
  {
    public static void LogException(Exception ex)
    {
      Console.Error.WriteLine(ex);
    }
  }
}
