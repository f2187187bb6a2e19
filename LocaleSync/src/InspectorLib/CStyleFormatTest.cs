using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector
{
  /// <summary>
  /// A translation keeps the printf-style arguments of the original (%S, %d, %1$S ...).
  /// An argument without a position takes the next one, so "%S %S" may become "%2$S %1$S".
  /// </summary>
  internal static class CStyleFormatTest
  {
    /// <summary>
    /// "%%" is tried first, so "%%d" is read as a literal percent and a 'd', never as an argument.
    /// </summary>
    private static readonly Regex m_format = new Regex(@"%%|%(?:([0-9]+)\$)?[-+ #0]*[0-9]*(?:\.[0-9]+)?(?:ll|l|h)?([sSdiuxXcfeEgG])");

    public static string CompareCore(string original, string translated)
    {
      if (string.Join(" ", Find(original)) != string.Join(" ", Find(translated)))
      {
        return "Different printf-style arguments";
      }
      return null;
    }

    private static List<string> Find(string text)
    {
      List<string> list = new List<string>();
      int next = 1;
      foreach (Match m in m_format.Matches(text))
      {
        if (m.Value == "%%") continue;
        // Only unnumbered arguments advance the counter: "%S %S" gives 1$S, 2$S, and "%2$S %1$S"
        // gives 2$S, 1$S.
        string position = m.Groups[1].Success ? m.Groups[1].Value : (next++).ToString();
        list.Add(position + "$" + m.Groups[2].Value);
      }
      // Sorting makes the argument order irrelevant, so both of those strings compare equal.
      list.Sort(System.StringComparer.Ordinal);
      return list;
    }
  }// CStyleFormatTest
}// LocaleInpector
