using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector
{
  /// <summary>A .dtd file of &lt;!ENTITY name "value"&gt; declarations.</summary>
  internal sealed class DtdFile : NameValueFile
  {
    private static readonly Regex m_entity = new Regex("<!ENTITY\\s+([^\\s\"']+)\\s*(\"[^\"]*\"|'[^']*')\\s*>");
    private static readonly Regex m_comment = new Regex("<!--.*?-->", RegexOptions.Singleline);

    public DtdFile(string path) : base(path)
    {
    }

    public override Merge GetMerge()
    {
      return new MergeDtd(this);
    }

    /// <summary>Entity names and their values with the quotes.</summary>
    public Dictionary<string, string> LoadHashtableQuoted()
    {
      Dictionary<string, string> dic = new Dictionary<string, string>();
      // Comments are removed first, so a declaration inside a comment is not read. A name declared
      // twice keeps its later value.
      foreach (Match m in m_entity.Matches(m_comment.Replace(Content, string.Empty)))
      {
        dic[m.Groups[1].Value] = m.Groups[2].Value;
      }
      return dic;
    }

    public override Dictionary<string, string> LoadHashtable()
    {
      Dictionary<string, string> dic = LoadHashtableQuoted();
      // The keys are copied first, so values can be replaced during the loop.
      foreach (string key in new List<string>(dic.Keys))
      {
        string value = dic[key];
        // This drops the surrounding quotes: "\"Open\"" gives "Open". The regex ensures at least
        // two characters.
        dic[key] = value.Substring(1, value.Length - 2);
      }
      return dic;
    }

    /// <summary>
    /// The content with each comment replaced by &lt;&amp;SAFEPLACEHOLDER#i&amp;&gt;,
    /// where extra[i] keeps the comment, so that no declaration inside a comment is touched.
    /// </summary>
    public string SanitizeContent(List<string> extra)
    {
      return m_comment.Replace(Content, delegate (Match m)
      {
        extra.Add(m.Value);
        // The index is extra.Count - 1 after the add, so placeholder i names extra[i]. This still
        // holds when extra already had entries.
        return "<&SAFEPLACEHOLDER#" + (extra.Count - 1) + "&>";
      });
    }
  }// DtdFile
}// LocaleInpector
