/*
 * Provides string utilities: counting substrings, finding the most common line ending and
 * splitting on it, collapsing whitespace, and replacing accented letters with plain ones.
 * StringEnumerator steps through a string one character at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LocaleInpector
{
  internal sealed class Strings
  {
    private Strings()
    {
    }

    public static int CountSubstrings(string text, string substring)
    {
      string tmp = text.Replace(substring, string.Empty);
      // Every removed occurrence shortens the text by the substring's length; for example "aXbX"
      // with "X" gives (4 - 2) / 1 = 2.
      return (text.Length - tmp.Length) / substring.Length;
    }

    public static string FindEol(string source)
    {
      int cr2lf = CountSubstrings(source, "\r\r\n");
      // Counts overlap, so the longer endings are subtracted out. For "a\r\nb\n", crlf is 1, cr is
      // 1 - 1 - 0 = 0 and lf is 2 - 1 - 0 = 1.
      int crlf = CountSubstrings(source, "\r\n") - cr2lf;
      int cr = CountSubstrings(source, "\r") - crlf - 2 * cr2lf;
      int lf = CountSubstrings(source, "\n") - crlf - cr2lf;

      int max = 0;
      string ret = string.Empty;
      // Each check needs a strictly larger count, so a tie goes to the ending tested first. In the
      // example above, "\r\n" wins over "\n" at 1 each. Text with no line ending gives an empty
      // string.
      if (cr2lf > max) { max = cr2lf; ret = "\r\r\n"; }
      if (crlf > max) { max = crlf; ret = "\r\n"; }
      if (cr > max) { max = cr; ret = "\r"; }
      if (lf > max) { max = lf; ret = "\n"; }
      return ret;
    }

    public static List<string> SplitLines(string source)
    {
      string[] arr;
      string reg = FindEol(source);
      switch (reg)
      {
        case "":
          arr = new string[] { source };
          break;
        case "\n":
          arr = source.Split('\n');
          break;
        case "\r":
          arr = source.Split('\r');
          break;
        default:
          // The multi-character endings are split with a regex whose pattern is the literal
          // characters of the ending.
          Regex rx = new Regex(reg, RegexOptions.Singleline);
          arr = rx.Split(source);
          break;
      }

      List<string> list = new List<string>();
      list.AddRange(arr);
      return list;
    }

    /// <summary>
    /// The idea is to strip out any unecessary white space in .properties file entries
    /// </summary>
    public static string RemoveWhite(string txt)
    {
      return Regex.Replace(txt, @"\s+", " ");
    }

    public static string ReplaceHighChars(string txt)
    {
      StringBuilder b = new StringBuilder(txt);
      for (int i = 0; i < b.Length; i++)
      {
        char c = b[i];
        if (char.IsLetter(c))
        {
          char lower = char.ToLower(c);
          for (int j = 0; j < m_chars.Length; j++)
          {
            char[] arr = m_chars[j];
            for (int k = 1; k < arr.Length; k++)
            {
              if (arr[k] == lower)
              {
                // Replaces a letter with the first character of its row and keeps its case; for
                // example 'É' lowers to 'é', is found in the 'e' row, and becomes 'E'.
                b[i] = char.IsLower(c) ? arr[0] : char.ToUpper(arr[0]);
              }
            }
          }
        }
      }
      return b.ToString();
    }

    /// <summary>
    /// Each row starts with the plain letter, followed by the accented forms that map to it.
    /// </summary>
    private static readonly char[][] m_chars =
    {
      new char[] {'a', 'á', 'à', 'â', 'ä', 'ã'},
      new char[] {'o', 'ó', 'ò', 'ô', 'ö', 'õ'},
      new char[] {'e', 'é', 'è', 'ê', 'ë'},
      new char[] {'i', 'í', 'ì', 'î', 'ï'},
      new char[] {'u', 'ú', 'ù', 'û', 'ü'},
      new char[] {'y', 'ý', 'ÿ'},
      new char[] {'c', 'ç'},
      new char[] {'n', 'ñ'}
    };
  } //Strings

  internal sealed class StringEnumerator
  {
    public StringEnumerator(string txt)
    {
      m_txt = txt;
      // Starts before the first character, so MoveNext must be called before Current is read.
      m_idx = -1;
      m_len = txt.Length;
    }

    public bool MoveNext()
    {
      m_idx++;
      return m_idx < m_len;
    }

    public char Current
    {
      get { return m_txt[m_idx]; }
    }

    private int m_idx;
    private readonly int m_len;
    private readonly string m_txt;
  }
}
