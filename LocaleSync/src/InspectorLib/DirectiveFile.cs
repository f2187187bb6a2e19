/*
 * Reads .inc files of preprocessor lines into a name-to-value table and gives MergeDirective for
 * merging. Each line is matched on its own against the #define pattern, and a line that does not
 * match is skipped.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector
{
  /// <summary>An .inc file of preprocessor lines: "#define NAME value".</summary>
  internal sealed class DirectiveFile : NameValueFile
  {
    /// <summary>
    /// Group 1 is the name and group 2 is everything after the spaces that follow it. So "#define
    /// X" gives an empty value, and a value keeps its trailing spaces.
    /// </summary>
    private static readonly Regex m_define = new Regex(@"^\s*#define\s+(\w+)\s*(.*)$");

    public DirectiveFile(string path) : base(path)
    {
    }

    public override Merge GetMerge()
    {
      return new MergeDirective(this);
    }

    /// <summary>[name, value] for a #define line, else null.</summary>
    public static string[] ParseDirectiveLine(string line)
    {
      Match m = m_define.Match(line);
      if (!m.Success) return null;
      return new string[] { m.Groups[1].Value, m.Groups[2].Value };
    }

    public override Dictionary<string, string> LoadHashtable()
    {
      Dictionary<string, string> dic = new Dictionary<string, string>();
      foreach (string line in Strings.SplitLines(Content))
      {
        string[] kv = ParseDirectiveLine(line);
        // A repeated name keeps its last value.
        if (kv != null) dic[kv[0]] = kv[1];
      }
      return dic;
    }
  }// DirectiveFile
}// LocaleInpector
