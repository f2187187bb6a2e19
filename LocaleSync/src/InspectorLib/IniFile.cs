/*
 * Parses .ini files into a table of section-qualified keys and gives MergeIni for merging.
 * ParseIniLine classifies one line, and LoadHashtable walks the lines in order, carrying the last
 * section header on to the key=value lines below it.
 */
using System.Collections.Generic;

namespace LocaleInpector
{
  /// <summary>An .ini file of [section] and key=value lines.</summary>
  internal sealed class IniFile : NameValueFile
  {
    public IniFile(string path) : base(path)
    {
    }

    public override Merge GetMerge()
    {
      return new MergeIni(this);
    }

    public List<string> LoadLines()
    {
      return Strings.SplitLines(Content);
    }

    /// <summary>null for a comment, a blank or another line, [section] for "[section]", [key, value] for key=value.</summary>
    public static string[] ParseIniLine(string line)
    {
      string trimmed = line.Trim();
      if (trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#')
      {
        return null;
      }
      if (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
      {
        return new string[] { trimmed.Substring(1, trimmed.Length - 2).Trim() };
      }
      // The search runs on the untrimmed line, so leading spaces count. "  =x" has its '=' at
      // index 2, which passes the check and gives an empty key. A line starting with '=' (index 0)
      // or one without '=' (-1) gives null.
      int eq = line.IndexOf('=');
      if (eq < 1)
      {
        return null;
      }
      return new string[] { line.Substring(0, eq).Trim(), line.Substring(eq + 1).TrimStart() };
    }

    /// <summary>Values by "section->key".</summary>
    public override Dictionary<string, string> LoadHashtable()
    {
      Dictionary<string, string> dic = new Dictionary<string, string>();
      // Keys before any header get only the separator as a prefix, so "a=1" gives "->a".
      string section = string.Empty;
      foreach (string line in LoadLines())
      {
        string[] kv = ParseIniLine(line);
        if (kv == null) continue;
        if (kv.Length == 1) section = kv[0];
        else dic[section + "->" + kv[0]] = kv[1];
      }
      return dic;
    }
  }// IniFile
}// LocaleInpector
