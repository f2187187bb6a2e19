/*
 * Provides the file-system and embedded-resource helpers used by the rest of the library, and
 * caches some results in two static dictionaries. One cache holds parsed files by path and the
 * other holds recursive directory listings by directory and filter. Save and DeleteFile change
 * what is on disk, so both drop the path's cached file and clear every cached listing. LoadText
 * reads plain files directly and hands any path containing '|' to XpiList, which reads entries
 * inside zip archives.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.IO;

namespace LocaleInpector
{
  internal static class BPIO
  {
    /// <summary>
    /// A UTF-8 encoding that writes no byte-order mark, used here for decoding embedded resources.
    /// </summary>
    public static readonly Encoding UTF8 = new UTF8Encoding(false);

    public static bool HasBom(string name)
    {
      // Reads the first three bytes; for a file shorter than that, ReadByte gives -1, so the
      // result is false.
      FileStream stream = File.OpenRead(name);
      int[] byte3 = new int[] {stream.ReadByte(), stream.ReadByte(), stream.ReadByte()};
      stream.Close();
      return byte3[0] == 0xEF && byte3[1] == 0xBB && byte3[2] == 0xBF;
    }

    public static bool Exists(string path)
    {
      return IsFile(path) || IsDir(path);
    }

    public static bool IsDir(string path)
    {
      return Directory.Exists(path);
    }

    public static bool IsFile(string path)
    {
      return File.Exists(path);
    }

    public static void DeleteFile(string path)
    {
      // The file is about to disappear, so its cached parse and every cached listing that could
      // include it are dropped first.
      m_loadCache.Remove(path);
      m_dirListCache.Clear();
      File.Delete(path);
    }

    public static NameValueFile GetFileFromLoadCache(string k)
    {
      if (m_loadCache[k] == null)
      {
        throw new NullReferenceException(k);
      }
      return m_loadCache[k];
    }

    /// <summary>
    /// Rejects null so that the cache never holds a null value under a key.
    /// </summary>
    public static void SetFileInLoadCache(string k, NameValueFile f)
    {
      if (f == null)
      {
        throw new NullReferenceException(k);
      }
      m_loadCache[k] = f;
    }

    public static bool ExistsInLoadCache(string k)
    {
      return m_loadCache.ContainsKey(k);
    }

    public static void Save(string txt, string path, Encoding encoding)
    {
      // Writing may add a file or change its content, so the stale cache entries are dropped
      // before the write.
      m_loadCache.Remove(path);
      m_dirListCache.Clear();
      string dir = Path.GetDirectoryName(path);
      // GetDirectoryName gives an empty string for a bare file name; in that case the file goes in
      // the current directory and nothing is created.
      if (dir.Length > 0)
      {
        if (!IsDir(dir))
        {
          Directory.CreateDirectory(dir);
        }
      }
      // Opened with append set to false, so an existing file is overwritten.
      using (StreamWriter writer = new StreamWriter(path, false, encoding))
      {
        writer.Write(txt);
      }
    }

    /// <summary>
    /// Copies the whole stream into memory and returns the copy, which can be opened as a nested
    /// archive; the initial capacity comes from the source's Length.
    /// </summary>
    public static Stream ExtractZip(Stream streamZip)
    {
      MemoryStream ms = new MemoryStream((int)streamZip.Length);
      byte[] buffer = new byte[2048];
      int size = buffer.Length;
      while (true)
      {
        int sizeAct = streamZip.Read(buffer, 0, size);
        if (sizeAct == 0) break;
        ms.Write(buffer, 0, sizeAct);
      }
      return ms;
    }

    public static string LoadText(string fullName, Encoding enc)
    {
      // A '|' marks a path to an entry inside an archive (see XpiList.LoadTextFromArchive).
      if (fullName.IndexOf('|') > -1)
      {
        return XpiList.LoadTextFromArchive(fullName, enc);
      }
      // A missing file reads as an empty string, not as an error.
      if (!IsFile(fullName)) return string.Empty;
      StreamReader sr = new StreamReader(fullName, enc);
      string k = sr.ReadToEnd();
      sr.Close();
      return k;
    }

    public static List<string> GetFileList(string parentDir, string filter)
    {
      // The key combines directory and filter, so each pair is listed once until Save or
      // DeleteFile clears the cache.
      string k = parentDir + "|" + filter;
      if (m_dirListCache.ContainsKey(k))
      {
        return m_dirListCache[k];
      }
      List<string> list = GetFileList2(parentDir, filter);
      m_dirListCache[k] = list;
      return list;
    }

    private static List<string> GetFileList2(string parentDir, string filter)
    {
      // Subdirectory paths are relative to parentDir, and the empty string added next makes the
      // loop also list parentDir itself, after all its subdirectories.
      List<string> dirs = GetSubDirectoriesStructure(parentDir);
      dirs.Add(string.Empty);
      List<string> result = new List<string>();
      for (int i = 0; i < dirs.Count; i++)
      {
        string[] files = System.IO.Directory.GetFiles(parentDir + dirs[i], filter);
        for (int j = 0; j < files.Length; j++)
        {
          // Strips parentDir so that each result is a path relative to it.
          result.Add(files[j].Substring(parentDir.Length));
        }
      }
      return result;
    }

    public static List<string> GetSubDirectoriesStructure(string dir)
    {
      List<string> result = new List<string>();
      GetSubDirectoriesStructureCore(dir, result);
      for (int i = 0; i < result.Count; i++)
      {
        // Turns each absolute path into one relative to dir, so that callers can prepend dir
        // again.
        result[i] = result[i].Substring(dir.Length);
      }
      return result;
    }

    private static void GetSubDirectoriesStructureCore(string dir, List<string> allSubdirs)
    {
      string[] dirs = Directory.GetDirectories(dir);
      for (int i = 0; i < dirs.Length; i++)
      {
        DirectoryInfo di = new DirectoryInfo(dirs[i]);
        FileAttributes fa = di.Attributes;
        // OR-ing in Hidden changes the value only when the bit was clear, so this admits
        // non-hidden directories only; hidden ones and everything beneath them are skipped.
        if ((fa | FileAttributes.Hidden) != fa)
        {
          allSubdirs.Add(dirs[i]);
          GetSubDirectoriesStructureCore(dirs[i], allSubdirs);
        }
      }
    }

    private static Dictionary<string, List<string>> m_dirListCache = new Dictionary<string, List<string>>();
    private static Dictionary<string, NameValueFile> m_loadCache = new Dictionary<string,NameValueFile>();

    #region Resources

    public static string GetStringFromResource(string id)
    {
      Stream stream = GetStreamFromResource(id);
      // A resource id that is not in the assembly gives null instead of an exception.
      if (stream == null)
      {
        return null;
      }
      string text = StreamToString(stream);
      stream.Close();
      stream.Dispose();
      return text;
    }

    private static Stream GetStreamFromResource(string id)
    {
      Assembly assembly = Assembly.GetExecutingAssembly();
      Stream stream = assembly.GetManifestResourceStream(id);
      return stream;
    }

    private static string StreamToString(Stream stream)
    {
      if (stream == null) return null;
      // Resource text is always decoded as UTF-8.
      StreamReader reader = new StreamReader(stream, UTF8);
      string ret = reader.ReadToEnd();
      reader.Close();
      reader.Dispose();
      return ret;
    }

    #endregion

  }// BPIO ;)

}// LocaleInpector
