/*
 * Loads .properties files into a key-to-value table and gives MergeProperties for merging.
 * ParsePropertyLine classifies each raw line, LoadHashtable joins the continued lines of a value,
 * and Unescape then turns escape sequences into characters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LocaleInpector
{
  /// <summary>A .properties file of key=value lines.</summary>
  internal sealed class PropertiesFile : NameValueFile
  {
    public PropertiesFile(string path) : base(path)
    {
    }

    public override Merge GetMerge()
    {
      return new MergeProperties(this);
    }

    /// <summary>
    /// ["#", line] for a comment or a blank line, [key, value] for a key=value line,
    /// [line] for any other line (the continuation of a value).
    /// </summary>
    public static string[] ParsePropertyLine(string line)
    {
      string trimmed = line.Trim();
      if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == '!')
      {
        return new string[] { "#", line };
      }
      // Only '=' separates a key from its value. A line with no '=', or one whose '=' comes first
      // (index 0), is treated as a continuation.
      int eq = line.IndexOf('=');
      if (eq < 1)
      {
        return new string[] { line };
      }
      return new string[] { line.Substring(0, eq).Trim(), line.Substring(eq + 1).TrimStart() };
    }

    /// <summary>Keys and their unescaped values; a value ending in '\' goes on on the next line.</summary>
    public override Dictionary<string, string> LoadHashtable()
    {
      Dictionary<string, string> dic = new Dictionary<string, string>();
      List<string> lines = Strings.SplitLines(Content);
      for (int i = 0; i < lines.Count; i++)
      {
        string[] kv = ParsePropertyLine(lines[i]);
        // Continuation lines reached here without a key before them are skipped.
        if (kv.Length != 2 || kv[0] == "#") continue;
        string value = kv[1];
        while (EndsWithEscape(value) && i + 1 < lines.Count)
        {
          // Drops the trailing backslash and appends the next line without its indent, so "a\"
          // followed by "  b" gives "ab". Advancing i keeps the joined line from being parsed
          // again.
          value = value.Substring(0, value.Length - 1) + lines[++i].TrimStart();
        }
        dic[kv[0]] = Unescape(value);
      }
      return dic;
    }

    private static bool EndsWithEscape(string value)
    {
      int count = 0;
      for (int i = value.Length - 1; i >= 0 && value[i] == '\\'; i--) count++;
      // An odd run of backslashes means the last one escapes the line end. "x\\" ends in a literal
      // backslash and does not continue.
      return count % 2 == 1;
    }

    private static string Unescape(string value)
    {
      StringBuilder builder = new StringBuilder(value.Length);
      for (int i = 0; i < value.Length; i++)
      {
        char c = value[i];
        // A lone backslash at the very end is kept as it is.
        if (c != '\\' || i + 1 == value.Length)
        {
          builder.Append(c);
          continue;
        }
        c = value[++i];
        switch (c)
        {
          case 'n': builder.Append('\n'); break;
          case 'r': builder.Append('\r'); break;
          case 't': builder.Append('\t'); break;
          case 'u':
            // The four hex digits must sit at i+1 to i+4, so i + 4 must be below the length.
            // Otherwise only the 'u' is kept and its backslash is dropped.
            if (i + 4 < value.Length && int.TryParse(value.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
            {
              builder.Append((char)code);
              i += 4;
            }
            else
            {
              builder.Append(c);
            }
            break;
          // Any other escaped character, such as '\\' or '=', is kept without its backslash.
          default: builder.Append(c); break;
        }
      }
      return builder.ToString();
    }
  }// PropertiesFile
}// LocaleInpector
