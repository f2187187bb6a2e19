/*
 * Collects translation pairs as gettext PO entries and writes them out in PO text form.
 * m_originalStrings and m_po are parallel lists: index n of one matches index n of the other, and
 * this lets a repeated msgid be found. The Duplicates mode chosen at construction decides whether
 * a repeated msgid is merged, made unique or dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LocaleInpector
{
  internal sealed class PoEntryCollection
  {
    /// <summary>
    /// Join merges a repeat into the first entry, Split gives it its own numbered msgid, and Jump
    /// drops it.
    /// </summary>
    public enum Duplicates
    {
      Join = 0,
      Split,
      Jump
    }

    private List<string> m_originalStrings = new List<string>();
    private List<PoEntry> m_po = new List<PoEntry>();
    private Duplicates m_join;

    public PoEntryCollection(Duplicates method)
    {
      m_join = method;
    }

    public bool AddEntry(string path, string key, string original, string translated, string comment)
    {
      // Key bindings are not translatable text, so they are skipped and false is returned.
      if (KeyBindingTest.IsKeyBinding(key)) return false;

      path = PoEntry.FormatRef(path);
      // The reference has '/' separators and ends with '*' and the key, for example
      // "dir/file.dtd*okButton".
      path = path.Replace(Path.DirectorySeparatorChar, '/') + "*" + key;

      if (original.Length == 0)
      {
        comment += "--Original is a empty string!";
      }

      // Escaping happens before the duplicate lookup, so duplicates are matched on their escaped
      // form.
      original = Escape(original);
      translated = Escape(translated);

      if (m_originalStrings.Contains(original))
      {
        switch (m_join)
        {
          case Duplicates.Join:
            // The index in m_originalStrings is also the index of the matching PoEntry in m_po.
            PoEntry reChesk = m_po[m_originalStrings.IndexOf(original)];
            if (reChesk.Translated != translated)
            {
              reChesk.AppendComment("Different translation used for " + path + ": " + translated);
              reChesk.AppendInfo("fuzzy");
            }
            reChesk.AppendReference(path);
            reChesk.AppendComment(comment);
            return true;
          case Duplicates.Split:
            //this wayis for me not useful, an original/translation in dozent of files si better, but anyway
            comment += Environment.NewLine + Environment.NewLine + "Original:" + Environment.NewLine + original;
            bool search = true;
            int i = 2;
            while (search)
            {
              // Tries suffix numbers 2, 3 and so on until the msgid is unique; for example, a
              // second "OK" becomes "OK\n-- Translator: please remove this line [2] --".
              string newOriginal = original + "\\n-- Translator: please remove this line [" + i.ToString() + "] --";
              if (!m_originalStrings.Contains(newOriginal))
              {
                original = newOriginal;
                search = false;
              }
              i++;
            }
            break;
          case Duplicates.Jump:
            return false;
        }
      }

      PoEntry entry = new PoEntry();
      entry.AppendReference(path);
      entry.AppendOriginal(original);
      entry.AppendTranslated(translated);
      entry.AppendComment(comment);
      m_originalStrings.Add(original);
      m_po.Add(entry);

      return true;
    }

    private static string Escape(string plainText)
    {
      plainText = plainText.Replace("\\", "\x00");
      plainText = plainText.Replace("\\r\\n", "\\n");
      plainText = plainText.Replace("\\r", "\\n");
      plainText = plainText.Replace("\"", "\\\"");
      plainText = plainText.Replace("\r\n", "\\n");
      plainText = plainText.Replace("\r", "\\n");
      plainText = plainText.Replace("\n", "\\n");
      plainText = plainText.Replace("\x00", "\\\\");
      return plainText;
    }

    public void Serialize(StringWriter writer)
    {
      for (int i = 0; i < m_po.Count; i++)
      {
        PoEntry entry = m_po[i];
        writer.WriteLine();

        var comment = entry.Comment;
        if (comment != null)
        {
          foreach (string s in comment)
            writer.WriteLine("#. {0}", s);
        }

        // Each entry is written as an optional "#." comment line, a "#:" reference line, an
        // optional fuzzy flag, and then msgid and msgstr.
        writer.WriteLine("#: {0}", entry.References);
        if (entry.Fuzzy)
        {
          writer.WriteLine("#, fuzzy");
        }
        writer.WriteLine("msgid \"{0}\"", entry.Original);
        writer.WriteLine("msgstr \"{0}\"", entry.Translated);
      }
    }
  }// PoEntryCollection
}// LocaleInspecto
