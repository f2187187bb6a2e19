using System.Text.RegularExpressions;

namespace LocaleInpector
{
  /// <summary>A translation may not hold an '&amp;' that starts no entity reference, unless the original does.</summary>
  internal static class MalformedEntityTest
  {
    /// <summary>
    /// This matches an '&amp;' not followed by "#digits;", "#xhex;" or "name;".
    /// </summary>
    private static readonly Regex m_malformed = new Regex(@"&(?!(#[0-9]+|#x[0-9a-fA-F]+|[A-Za-z_][\w.\-]*);)");

    public static string CompareCore(string original, string translated)
    {
      // The original's count is allowed, so only extra stray '&'s fail. Fewer are fine.
      if (m_malformed.Matches(translated).Count > m_malformed.Matches(original).Count)
      {
        return "Malformed entity";
      }
      return null;
    }
  }// MalformedEntityTest
}// LocaleInpector
