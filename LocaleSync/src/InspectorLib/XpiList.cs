using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace LocaleInpector
{
  internal sealed class XpiList
  {
    public XpiList(string res)
    {
      m_addr = res;
      // The list is built once here; later changes on disk do not show up in it.
      m_fileList = GetFileList();
    }

    public bool IsDir
    {
      get { return BPIO.IsDir(m_addr); }
    }

    public bool Exists
    {
      get
      {
        if (BPIO.IsDir(m_addr)) return true;
        string[] loc = FileLoc();
        if (BPIO.IsFile(loc[0])) return true;
        return false;
      }
    }

    public string Path
    {
      get { return FileLoc()[0]; }
    }

    public string Locale
    {
      get { return FileLoc()[1]; }
    }

    public int Count
    {
      get { return m_fileList.Count; }
    }

    public string GetFile(int idx)
    {
      return m_fileList[idx];
    }

    public string GetFile(string path)
    {
      string newRef = PoEntry.FormatRef(path);
      string[] xpath = newRef.Split('/');
      // The locale segment is index 3 in "chrome/x/locale/<loc>/..." paths and index 1 in
      // "locale/<loc>/..." paths. It is set to this list's locale, or to "en-US" when none is
      // given.
      xpath[xpath[0] == "chrome" ? 3 : 1] = this.Locale.Length == 0 ? "en-US" : this.Locale;
      path = string.Join("/", xpath);

      for (int i = 0; i < this.Count; i++)
      {
        if (PoEntry.FormatRef(m_fileList[i]) == path)
        {
          return m_fileList[i];
        }
      }

      return null;
    }

    public string[] FileLoc()
    {
      // The text after '?' is the locale; without a '?', the locale is empty.
      string[] a = m_addr.Split('?');
      string path, locale;
      if (a.Length > 1)
      {
        path = a[0];
        locale = a[1];
      }
      else
      {
        path = m_addr;
        locale = String.Empty;
      }
      return new string[2] { path, locale };
    }

    private List<string> GetFileList()
    {
      if (BPIO.IsDir(this.Path))
      {
        // A directory listing gives paths relative to the directory and includes all subfolders
        // that are not hidden.
        return BPIO.GetFileList(this.Path, "*");
      }
      if (BPIO.IsFile(this.Path))
      {
        return GetLocale();
      }
      return new List<string>();
    }

    private List<string> GetLocale()
    {
      string txtPath = this.Path;
      string txtLocale = this.Locale;
      ZipFile zip1 = null;
      try
      {
        // Any file that cannot be opened as a zip gives an empty list.
        zip1 = new ZipFile(txtPath);
      }
      catch { }
      if (zip1 == null)
      {
        return new List<string>();
      }
      List<string> jarList = FindLocaleFiles(zip1, txtLocale);
      if (jarList.Count > 0)
      {
        zip1.Close();
        for (int i = 0; i < jarList.Count; i++)
        {
          jarList[i] = txtPath + "|" + jarList[i];
        }
        return jarList;
      }
      string base2 = FindChromeJar(zip1);
      if (base2 == null)
      {
        zip1.Close();
        return jarList;
      }
      // The nested jar is copied into memory so that it can be opened as its own zip.
      Stream jrs = zip1.GetInputStream(zip1.FindEntry(base2, false));
      ZipFile zip2 = new ZipFile(BPIO.ExtractZip(jrs));

      zip1.Close();

      jarList = FindLocaleFiles(zip2, txtLocale);
      if (jarList.Count > 0)
      {
        zip2.Close();
        for (int i = 0; i < jarList.Count; i++)
        {
          jarList[i] = txtPath + "|" + base2 + "|" + jarList[i];
        }
        return jarList;
      }

      zip2.Close();
      return jarList;
    }

    private static string FindChromeJar(ZipFile zip)
    {
      IEnumerator enm = zip.GetEnumerator();
      while (enm.MoveNext())
      {
        ZipEntry ze = enm.Current as ZipEntry;
        string[] x = ze.Name.Split('/');
        // Only a jar that sits directly under chrome/ counts, and the first one found is used.
        if (x.Length == 2)
        {
          if (x[0] != "chrome") continue;
          if (x[1].EndsWith(".jar"))
          {
            return ze.Name;
          }
        }
      }
      return null;
    }

    private static List<string> FindLocaleFiles(ZipFile zip, string findLocale)
    {
      List<string> locales = GetAllLocaleFiles(zip);
      if (locales.Count == 0) return locales;
      List<string> list = new List<string>();
      // An explicit locale gets no fallback. Without one, the order is en-US, then en, then the
      // locale of the first locale file. For example, "chrome/x/locale/fr/a.dtd" gives "fr".
      if (findLocale.Length > 0)
      {
        FindLocaleFiles2(locales, findLocale, list);
        return list;
      }

      FindLocaleFiles2(locales, "en-US", list);
      if (list.Count > 0) return list;

      FindLocaleFiles2(locales, "en", list);
      if (list.Count > 0) return list;

      string[] sa = locales[0].Split('/');
      FindLocaleFiles2(locales, sa[sa[0] == "chrome" ? 3 : 1], list);
      if (list.Count > 0) return list;

      return list;
    }

    private static void FindLocaleFiles2(List<string> allLocales, string locale, List<string> theLocale)
    {
      theLocale.Clear();
      // First tries entries that start with "locale/<loc>/". If none match, it takes entries that
      // contain "/locale/<loc>/" anywhere.
      locale = "locale/" + locale + "/";
      for (int i = 0; i < allLocales.Count; i++)
      {
        if (allLocales[i].StartsWith(locale))
        {
          theLocale.Add(allLocales[i]);
        }
      }
      if (theLocale.Count > 0) return;

      locale = "/" + locale;
      for (int i = 0; i < allLocales.Count; i++)
      {
        if (allLocales[i].IndexOf(locale) > -1)
        {
          theLocale.Add(allLocales[i]);
        }
      }
    }

    private static List<string> GetAllLocaleFiles(ZipFile zip)
    {
      List<string> ret = new List<string>();
      foreach (ZipEntry z in zip)
      {
        if (z.IsDirectory) continue;
        if (z.Name.StartsWith("locale/"))
        {
          ret.Add(z.Name);
        }
      }
      // Top-level locale/ entries take precedence; only when there are none are
      // chrome/<name>/locale/... entries gathered.
      if (ret.Count > 0) return ret;

      foreach (ZipEntry z in zip)
      {
        if (z.IsDirectory) continue;
        string[] second = z.Name.Split('/');
        if (second.Length < 4) continue;
        if (second[0] != "chrome") continue;
        if (second[2] != "locale") continue;
        ret.Add(z.Name);
      }
      return ret;
    }

    public static string LoadTextFromArchive(string fullName, Encoding enc)
    {
      // One '|' means an entry in the archive; two '|' mean an entry inside a jar within the
      // archive. A missing archive, a missing entry or any other form gives an empty string.
      string[] split = fullName.Split('|');
      if (!BPIO.IsFile(split[0])) return string.Empty;
      if (split.Length == 2)
      {
        ZipFile zip = new ZipFile(split[0]);
        int t = zip.FindEntry(split[1], false);
        string k;
        if (t == -1)
        {
          k = string.Empty;
        }
        else
        {
          StreamReader os = new StreamReader(zip.GetInputStream(t), enc);
          k = os.ReadToEnd();
          os.Close();
        }
        zip.Close();
        return k;
      }
      else if (split.Length == 3)
      {
        ZipFile zipa = null;
        zipa = new ZipFile(split[0]);
        int t = zipa.FindEntry(split[1], false);
        string k;
        if (t == -1)
        {
          k = string.Empty;
        }
        else
        {
          Stream inputStream = zipa.GetInputStream(t);
          // The inner jar is extracted to memory before its entry is looked up.
          ZipFile zip = new ZipFile(BPIO.ExtractZip(inputStream));
          int a = zip.FindEntry(split[2], false);
          if (a == -1)
          {
            k = string.Empty;
          }
          else
          {
            StreamReader os = new StreamReader(zip.GetInputStream(a), enc);
            k = os.ReadToEnd();
            os.Close();
          }
          zip.Close();
        }
        zipa.Close();
        return k;
      }
      return string.Empty;
    }

    private readonly string m_addr;
    private readonly List<string> m_fileList;
  } // XpiList
} // LocaleInpector
