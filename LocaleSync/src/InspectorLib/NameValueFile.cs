using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace LocaleInpector
{
  /// <summary>A locale file made of keys and values (.dtd, .properties, .ini, .inc).</summary>
  internal abstract class NameValueFile
  {
    private readonly string m_path;
    private string m_content;
    private bool? m_bom;

    protected NameValueFile(string path)
    {
      m_path = path;
    }

    public string Path
    {
      get { return m_path; }
    }

    public string Content
    {
      get
      {
        if (m_content == null)
        {
          // The file is read once on first use. SaveTo replaces the cached text.
          m_content = BPIO.LoadText(m_path, BPIO.UTF8);
        }
        return m_content;
      }
    }

    public string Eol
    {
      get
      {
        string eol = Strings.FindEol(Content);
        // Text with no line end defaults to "\n".
        return eol.Length == 0 ? "\n" : eol;
      }
    }

    /// <summary>UTF-8, with a byte-order mark where the file had one.</summary>
    public Encoding Encoding
    {
      get
      {
        if (m_bom == null)
        {
          // A missing file counts as having no BOM. The result is cached.
          m_bom = BPIO.IsFile(m_path) && BPIO.HasBom(m_path);
        }
        return m_bom.Value ? new UTF8Encoding(true) : BPIO.UTF8;
      }
    }

    public abstract Dictionary<string, string> LoadHashtable();

    public abstract Merge GetMerge();

    /// <summary>The file at path, or null when its type is not supported.</summary>
    public static NameValueFile Load(string path)
    {
      // The same path always yields the same cached object.
      if (BPIO.ExistsInLoadCache(path))
      {
        return BPIO.GetFileFromLoadCache(path);
      }
      NameValueFile file;
      switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
      {
        case ".dtd": file = new DtdFile(path); break;
        case ".properties": file = new PropertiesFile(path); break;
        case ".ini": file = new IniFile(path); break;
        case ".inc": file = new DirectiveFile(path); break;
        // Unsupported types return null and are not cached.
        default: return null;
      }
      BPIO.SetFileInLoadCache(path, file);
      return file;
    }

    /// <summary>The translated file at path, or null when there is none.</summary>
    public static NameValueFile LoadTranslated(string path)
    {
      if (!BPIO.IsFile(path)) return null;
      return Load(path);
    }

    /// <summary>A file of the same type and encoding at another path.</summary>
    public NameValueFile LoadFrom(string path)
    {
      // Each subclass needs a constructor taking only the path.
      NameValueFile file = (NameValueFile)Activator.CreateInstance(GetType(), path);
      // The new file takes this file's BOM choice, not that of any file at path.
      file.m_bom = Encoding.GetPreamble().Length > 0;
      return file;
    }

    private byte[] GetBytes(string text)
    {
      // The preamble is included so the bytes equal the file on disk, BOM and all.
      return Encoding.GetPreamble().Concat(Encoding.GetBytes(text)).ToArray();
    }

    /// <summary>Writes text to the file: 0 unchanged, 1 created, 2 updated.</summary>
    public int SaveTo(string text)
    {
      int result = 1;
      if (BPIO.IsFile(m_path))
      {
        // Identical bytes are not rewritten.
        if (File.ReadAllBytes(m_path).SequenceEqual(GetBytes(text))) return 0;
        result = 2;
      }
      BPIO.Save(text, m_path, Encoding);
      // Content now matches the written text without reading the file again.
      m_content = text;
      return result;
    }

    public void AddToArchive(string text, ZipOutputStream zipStream, string name)
    {
      // The archive entry holds the same bytes SaveTo would write, BOM included.
      byte[] bytes = GetBytes(text);
      zipStream.PutNextEntry(new ZipEntry(name));
      zipStream.Write(bytes, 0, bytes.Length);
      zipStream.CloseEntry();
    }
  }// NameValueFile
}// LocaleInpector
