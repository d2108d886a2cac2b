// Stand-in for Sage.Configuration.PathRegistrar: tspath://ROOT/REST is REST under the folder that
// the host registered for ROOT.
namespace Sage.Configuration
{
  using System.Collections.Generic;
  using System.IO;

  public static class PathRegistrar
  {
    private const string Scheme = "tspath://";
    private static readonly Dictionary<string, string> _roots = new Dictionary<string, string>();

    public static void RegisterRoot(string root, string folder)
    {
      _roots[root] = folder;
    }

    public static string ResolveUrl(string url)
    {
      string[] parts = url.Substring(Scheme.Length).Split('/', 2);
      return parts.Length == 1 ? _roots[parts[0]] : Path.Combine(_roots[parts[0]], parts[1]);
    }
  }
}
