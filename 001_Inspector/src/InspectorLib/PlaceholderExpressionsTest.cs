using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector
{
  /// <summary>
  /// A translation keeps the placeholders of the original: %NAME% (ini), $Name (installer)
  /// and #1 (plural forms), each as often as the original has it.
  /// </summary>
  internal static class PlaceholderExpressionsTest
  {
    private static readonly Regex m_placeholder = new Regex(@"%[A-Za-z_]\w+%|(?<![%\d])\$[A-Za-z_]\w*|(?<![&\w])#\d+");

    public static string CompareCore(string original, string translated)
    {
      List<string> a = Find(original);
      List<string> b = Find(translated);
      if (string.Join(" ", a) != string.Join(" ", b))
      {
        return "Different placeholders";
      }
      return null;
    }

    private static List<string> Find(string text)
    {
      List<string> list = new List<string>();
      foreach (Match m in m_placeholder.Matches(text))
      {
        list.Add(m.Value);
      }
      list.Sort(System.StringComparer.Ordinal);
      return list;
    }
  }// PlaceholderExpressionsTest
}// LocaleInpector
