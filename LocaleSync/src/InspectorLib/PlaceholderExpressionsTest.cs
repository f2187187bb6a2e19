using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LocaleInpector
{
  /// <summary>
  /// A translation keeps the placeholders of the original: %NAME% (ini), $Name (installer)
  /// and #1 (plural forms), each as often as the original has it.
  /// </summary>
  internal static class PlaceholderExpressionsTest
  {
    /// <summary>
    /// A %NAME% needs at least two name characters. A $ right after % or a digit is not a
    /// placeholder, and neither is a # after &amp; or a word character, as in &amp;#037;.
    /// </summary>
    private static readonly Regex m_placeholder = new Regex(@"%[A-Za-z_]\w+%|(?<![%\d])\$[A-Za-z_]\w*|(?<![&\w])#\d+");

    public static string CompareCore(string original, string translated)
    {
      if (!Find(original).SequenceEqual(Find(translated)))
      {
        return "Different placeholders";
      }
      return null;
    }

    private static string[] Find(string text)
    {
      // Sorted ordinally, so order may differ but each placeholder must occur equally often: "$a
      // #1" and "#1 $a" compare equal.
      return m_placeholder.Matches(text).Select(m => m.Value).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }
  }// PlaceholderExpressionsTest
}// LocaleInpector
