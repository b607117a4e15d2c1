/*
 * Keeps only the newest lines of log text in memory, dropping the oldest as new ones arrive. It
 * raises an event on each add or removal, under a lock that callers can share through
 * SynchronizingObject.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security;
using System.Security.Cryptography;

namespace TView
{
  public class TViewEventLog
  {
    //------------main class ---------
    private int _num_lines;
    private List<string> _log;
    private object _sync;

    public int NumLines { get { return _num_lines; } set { _num_lines = value; } }
    public List<string> Entries { get { return _log; } set { _log = value; } }

    public event EntryWrittenDelegate EntryWritten;
    public event EntryDeletedDelegate EntryDeleted;

    public object SynchronizingObject { get { return _sync; } }


    public TViewEventLog(int num_lines)
    {
      NumLines = num_lines;
      Entries = new List<string>();
      EntryWritten = null;
      EntryDeleted = null;
      _sync = new object();
    }

    /// <summary>
    /// Splits on '\n' only, so "\r\n" input leaves a trailing '\r'. With NumLines 3 and three lines
    /// stored, writing "a\nb" removes the two oldest and adds two, firing EntryDeleted then
    /// EntryWritten per line inside the lock. NumLines must be at least 1, or RemoveAt runs on an
    /// empty list.
    /// </summary>
    public void WriteEntry(string entry)
    {
      string[] lines = entry.Split(new char[] { '\n' });
      lock (_sync)
      {
        for (int i = 0; i < lines.Length; i++)
        {
          var line = lines[i];
          if (Entries.Count + 1 > NumLines)
          {
            Entries.RemoveAt(0);
            if (EntryDeleted != null)
              EntryDeleted(this);
          }
          Entries.Add(line);
          if (EntryWritten != null)
            EntryWritten(this);
        }
      }
    }

    public delegate void EntryWrittenDelegate(object sender);

    public delegate void EntryDeletedDelegate(object sender);
  }
}
