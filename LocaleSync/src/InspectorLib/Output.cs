/*
 * Routes console output either straight to the console or into a buffer that holds one headed
 * section. OpenH1 starts a section, first flushing any open one. Write and WriteLine append to the
 * buffer while a section is open, and Close prints the buffer and goes back to direct output.
 */
using System;
using System.Text;

namespace LocaleInpector
{
  internal static class Output
  {
    private static StringBuilder m_buffer;

    public static void OpenH1(string name)
    {
      if (m_buffer != null) Close();
      m_buffer = new StringBuilder(200);

      WriteLine(string.Empty);
      // Pads the heading with '=' and cuts it to 79 characters; for example "Files" gives "===
      // Files " followed by 69 '=' signs.
      WriteLine(("=== " + name + " " + new string('=', 79)).Substring(0, 79));
    }

    public static void Close()
    {
      if (m_buffer != null)
      {
        Console.Write(m_buffer.ToString());
        m_buffer = null;
      }
      else
      {
        // Calling Close with no section open is treated as an error.
        throw new ArgumentNullException();
      }
    }

    public static void Clear()
    {
      m_buffer.Length = 0;
    }

    public static void Write(string line)
    {
      if (m_buffer == null)
      {
        Console.Write(line);
      }
      else
      {
        m_buffer.Append(line);
      }
    }

    public static void WriteLine(string line)
    {
      if (m_buffer == null)
      {
        Console.WriteLine(line);
      }
      else
      {
        m_buffer.Append(line);
        m_buffer.Append(Environment.NewLine);
      }
    }

    public static bool WriteWarning(string name)
    {
      // With no configuration loaded, warnings always print. With one loaded, they print only if
      // the "warnings" pref is "true"; the return value tells whether anything was written.
      if (Config2.Current != null && Config2.Current.GetPref("warnings") != "true") return false;
      WriteLine("Message: " + name);
      return true;
    }
  }// Output
}// LocaleInspector
