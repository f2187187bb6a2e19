using System.IO;

namespace LocaleInpector
{
  internal sealed class PoEntry
  {
    /// <summary>
    /// The reference of a file in a .po file or an archive: the path inside the innermost
    /// archive ("a.xpi|chrome/x.jar|locale/en-US/b.dtd" gives "locale/en-US/b.dtd"), with '/' separators.
    /// </summary>
    public static string FormatRef(string path)
    {
      path = path.Substring(path.LastIndexOf('|') + 1);
      // Both the platform separator and '\' become '/', so Windows and Unix paths give the same
      // reference.
      path = path.Replace(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
      return path.TrimStart('/');
    }
  }// PoEntry
}// LocaleInpector
