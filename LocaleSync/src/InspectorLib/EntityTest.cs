/*
 * Checks that a translated string names the same set of entity references as its original, giving
 * a message on a mismatch and null otherwise. Order and repeats do not count, so "&a; &a;" matches
 * "&a;".
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector
{
  /// <summary>A translation refers to the same entities (&amp;name;) as the original.</summary>
  internal static class EntityTest
  {
    private static readonly Regex m_entity = new Regex(@"&([A-Za-z_][\w.\-]*);");
    private static readonly string[] m_xml = { "amp", "lt", "gt", "quot", "apos" };

    public static string CompareCore(string original, string translated)
    {
      if (!Names(original).SetEquals(Names(translated)))
      {
        return "Different entities";
      }
      return null;
    }

    private static HashSet<string> Names(string text)
    {
      HashSet<string> names = new HashSet<string>();
      foreach (Match m in m_entity.Matches(text))
      {
        names.Add(m.Groups[1].Value);
      }
      // The five predefined XML entities are dropped, so "&amp;" on one side only still passes.
      names.ExceptWith(m_xml);
      return names;
    }
  }// EntityTest
}// LocaleInpector
