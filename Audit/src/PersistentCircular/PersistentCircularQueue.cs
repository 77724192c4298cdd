/*
 * Keeps audit entries in an append-only XML fragment log on disk and treats it as a bounded queue.
 * A companion administration file records how many leading entries are deleted, how many are
 * exported, and why entries were last deleted. addEntry appends entries, logically drops the
 * oldest once maxEntries live entries exist, and compacts the file when deleted entries pass
 * trimThreshold. An exporter takes one entry at a time with getNextEventForExport and confirms it
 * with setExportSuccesful; readerStarved blocks it while nothing is left. writeEvents dumps the
 * live log, led by a transfer or overwrite marker, and the constructor repairs files and counters
 * left by a crash.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Ixvera.Proglibs.Dus;
using Ixvera.Ctlrsvc.Audit;
using Ixvera.Ctlrsvc.Aa2.src;


namespace PersistentCircular
{
  public class PersistentCircularQueue
  {
    /// <summary>
    /// Readonly true, so each confirmed export also marks every exported entry deleted.
    /// </summary>
    private readonly bool                     deleteWhenExport = true;
    private readonly string                   logPath;
    private readonly string                   logTrimPath;
    private readonly uint                     maxEntries;
    private readonly uint                     trimThreshold;
    private readonly FileInfo                 administrationFileInfo;
    /// <summary>
    /// Counts every entry physically in log.txt, deleted ones included; the number of live entries
    /// is this minus the deleted count.
    /// </summary>
    private          uint          EventsOnFile { get; set; }
    /// <summary>
    /// True between handing out an entry and its confirmation or a clear; it blocks a second
    /// getNextEventForExport and tells the overwrite and confirm logic that an entry is in flight.
    /// </summary>
    private          bool          eventOutForExport;
    /// <summary>
    /// Starts signalled so the first export read proceeds; it is reset when a read reaches the end
    /// of the log and set again by addEntry and trimming.
    /// </summary>
    private          ManualResetEvent          readerStarved = new ManualResetEvent(true);
    public           DateTime LastTimeStampPreviousSession { get; set; } = DateTime.MinValue;

    public enum StartMode
    {
      First,
      Normal,
      UncontrolledShutdown,
      StorageCorrupted
    }

    /// <summary>
    /// Static, so every queue instance shares one counter object and locks on it;
    /// loadAdministration replaces it.
    /// </summary>
    public static PersistentAdministration administration { get; set; }

    /// <summary>
    /// A missing file, or a load returning null, leaves a fresh default object; either way the
    /// result is saved at once.
    /// </summary>
    private void loadAdministration()
    {
      if (administrationFileInfo.Exists)
      {
        administration = PersistableObject.Load<PersistentAdministration>(administrationFileInfo.FullName); // Deserialization.
      }
      if (administration == null)
      {
        administration = new PersistentAdministration();
      }
      saveAdministration();
    }

    public void saveAdministration()
    {
      administration.Save<PersistentAdministration>(administrationFileInfo.FullName);
    }

    public uint PersistentNumberOfDeletedEventsOnFile
    {
      get { return administration.NumberOfDeletedEventsOnFile; }
      set
      {
        lock (administration)
        {
          administration.NumberOfDeletedEventsOnFile = value;
          saveAdministration();
        }
      }
    }

    public uint PersistentNumberOfExportedEventsOnFile
    {
      get { return administration.NumberOfExportedEventsOnFile; }
      set
      {
        lock (administration)
        {
          administration.NumberOfExportedEventsOnFile = value;
          saveAdministration();
        }
      }
    }

    public StartMode StartupMode { get; set; }

    private object administrationInProgressLock = new object();


    private enum WhichFile
    {
      Current,
      Trim
    }

    public PersistentCircularQueue(string path, uint maxEntries, uint trimThreshold)
    {
      this.maxEntries     = maxEntries;
      this.trimThreshold  = trimThreshold;

      logPath             = path + "log.txt";
      logTrimPath         = path + "log-trim.txt";
      administrationFileInfo         = new FileInfo(path + "PersistentAdministration.xml");

      if (!Directory.Exists(administrationFileInfo.DirectoryName))
      {
        Directory.CreateDirectory(administrationFileInfo.DirectoryName);
      }
      loadAdministration();

      bool exists = File.Exists(logPath);
      bool trimExists = File.Exists(logTrimPath);
      // Both files present means a trim stopped before the old log was deleted; the log is still
      // whole, so the partial trim copy is dropped.
      if (exists && trimExists)
      {
        File.Delete(logTrimPath);
      }
      else if (!exists && trimExists)
      {
        // This can happen when service was killed hard while flushing events out.
        PersistentNumberOfDeletedEventsOnFile = 0;
        File.Move(logTrimPath, logPath);
      }

      if (!File.Exists(logPath))
      {
        Dus.Trace2("Creating new audit log file");
        createEmptyLog();
      }

      uint eventCounter = 0;
      AuditLogEntry lastLine = null;

      // Counts the entries and keeps the last one; an XmlException anywhere discards the whole log
      // and starts empty.
      try
      {
        using (XmlReader logReader = createReader())
        {
          AuditLogEntry readEntry;
          while ((readEntry = AuditLogEntry.FromXml(logReader)) != null)
          {
            lastLine = readEntry;
            ++eventCounter;
          }
        }
      }
      catch (XmlException ex)
      {
        Dus.Trace1(string.Format("Audit log corrupted at event {0}. Cause: {1}", eventCounter, ex.Message));
        createEmptyLog();
        lastLine = null;
        eventCounter = 0;
        StartupMode = StartMode.StorageCorrupted;
        // Nothing of the new log is deleted, so its first entry is no marker.
        administration.LastDeleteReason = DeleteReason.NoneDeleted;
        saveAdministration();
      }

      if (lastLine != null)
      {
        // A last entry of ServiceStopped means a normal shutdown; an empty log leaves StartupMode
        // at First, the enum default, unless corruption set it.
        StartupMode = (lastLine.EventId == AuditEventIdEx.ServiceStopped) ? StartMode.Normal : StartMode.UncontrolledShutdown;
        LastTimeStampPreviousSession = lastLine.TimeStamp;
      }

      // The clamps below restore, in order, deleted at most events, live at most maxEntries, and
      // deleted at most exported at most events; the first keeps the unsigned subtraction after it
      // from wrapping.
      if (PersistentNumberOfDeletedEventsOnFile > eventCounter)
      {
        Dus.Trace2(string.Format("More deleted events ({0}) than available events ({1})", 
          PersistentNumberOfDeletedEventsOnFile, eventCounter));
        PersistentNumberOfDeletedEventsOnFile = 0;
      }

      if (eventCounter - PersistentNumberOfDeletedEventsOnFile > maxEntries)
      {
        Dus.Trace2(string.Format("More events ({0}) than allowed", (eventCounter - PersistentNumberOfDeletedEventsOnFile)));
        // Example: 1200 entries with 100 deleted and maxEntries 1000 leaves 1100 live, so deleted
        // becomes 200.
        PersistentNumberOfDeletedEventsOnFile = eventCounter - maxEntries;
      }

      if (PersistentNumberOfExportedEventsOnFile > eventCounter)
      {
        Dus.Trace2(string.Format("More exported events ({0}) than available events ({1})",
          PersistentNumberOfExportedEventsOnFile, eventCounter));
        PersistentNumberOfExportedEventsOnFile = eventCounter;
      }

      if (PersistentNumberOfExportedEventsOnFile < PersistentNumberOfDeletedEventsOnFile)
      {
        Dus.Trace2(string.Format("More deleted events ({0}) than exported events ({1})",
          PersistentNumberOfDeletedEventsOnFile, PersistentNumberOfExportedEventsOnFile));
        PersistentNumberOfExportedEventsOnFile = PersistentNumberOfDeletedEventsOnFile;
      }

      EventsOnFile = eventCounter;

      Dus.Trace2(string.Format("EventsOnFile: {0} Deleted: {1}, Exported {2}", 
        EventsOnFile, PersistentNumberOfDeletedEventsOnFile, PersistentNumberOfExportedEventsOnFile));
    }


    public void writeEvents(XmlWriter saveLog)
    {
      // Trimming first leaves the kept pseudo-line as the first entry; when anything was deleted,
      // that entry is replaced by a transfer or overwrite marker carrying its timestamp.
      if (PersistentNumberOfDeletedEventsOnFile > 0)
      {
        trimLogFile(clearAll: false);
      }

      using (XmlReader reader = XmlReader.Create(new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, ValidationType = ValidationType.None, CloseInput = true }))
      {
        AuditLogEntry readEntry;

        // An empty log has no entry to give the marker its timestamp, so it gets no marker.
        if (administration.LastDeleteReason != DeleteReason.NoneDeleted && (readEntry = AuditLogEntry.FromXml(reader)) != null)
        {
          AuditLogEntry transferredEntry;
          if (administration.LastDeleteReason == DeleteReason.Exported)
          {
            transferredEntry = new AuditLogEntry(AuditEventIdEx.LogTransferred)
            {
              TimeStamp = readEntry.TimeStamp
            };
          }
          else
          {
            transferredEntry = new AuditLogEntry(AuditEventIdEx.EventOverwritten)
            {
              TimeStamp = readEntry.TimeStamp
            };
          }
          transferredEntry.ToXml(saveLog, generateMessage: true);
        }

        while ((readEntry = AuditLogEntry.FromXml(reader)) != null)
        {
          readEntry.ToXml(saveLog, generateMessage: true);
        }
      }
    }

    /// <summary>
    /// With no entry in flight it only clears the flag. Example: exported 4 becomes 5, and deleted
    /// becomes 5 too.
    /// </summary>
    public void setExportSuccesful()
    {
      lock (administrationInProgressLock)
      {
        if (eventOutForExport)
        {
          lock (administration)
          {
            ++administration.NumberOfExportedEventsOnFile;

            if (deleteWhenExport)
            {
              administration.NumberOfDeletedEventsOnFile = administration.NumberOfExportedEventsOnFile;
              administration.LastDeleteReason = DeleteReason.Exported;
            }

            saveAdministration();
          }
        }

        eventOutForExport = false;
      }
    }

    private void trimLogFile(bool clearAll = false)
    {
      lock (administrationInProgressLock)
      {
        uint lines = 0;
        uint keepNEvents = 0;

        if (!clearAll)
        {
          keepNEvents = 1; // Last line is a pseudo-line denoting the log transfer success/fail

          // Copies entries from index deleted minus one onward, keeping the last deleted entry as
          // the marker line. Example: 10 entries, 5 deleted, 7 exported: skips 4 and copies 6,
          // then exported becomes 3, deleted 1, EventsOnFile 6. Callers trim only when deleted is
          // above zero.
          using (XmlWriter writer = createWriter(WhichFile.Trim))
          using( XmlReader reader = createReader(skipTo: PersistentNumberOfDeletedEventsOnFile - keepNEvents) )
          {
            AuditLogEntry readEntry;
            while ((readEntry = AuditLogEntry.FromXml(reader)) != null)
            {
              readEntry.ToXml(writer, generateMessage: false);
              lines++;
            }
          }
        }
        else
        {
          // Clearing drops any entry in flight, so a later confirmation does not count it.
          eventOutForExport = false;
        }

        // The old log is deleted only after the trim copy is complete; the constructor's recovery
        // depends on this order.
        deleteLogFile(logPath);

        lock (administration)
        {
          // This runs before the rename, so a crash here leaves only the trim file with deleted 1.
          // The constructor then resets deleted to 0. Clearing leaves nothing exported.
          administration.NumberOfExportedEventsOnFile = clearAll ? 0 : administration.NumberOfExportedEventsOnFile - (administration.NumberOfDeletedEventsOnFile - keepNEvents);
          administration.NumberOfDeletedEventsOnFile = keepNEvents;
          saveAdministration();
        }

        // If nothing was copied, the trim file is not moved and an empty log is created instead.
        if (lines > 0)
        {
          Dus.Trace2(string.Format("After trimming {0} events on file", lines));
          File.Move(logTrimPath, logPath);
        }
        else
        {
          createEmptyLog();
        }

        EventsOnFile = lines;
        // Wakes a blocked exporter, since the counts and file contents changed.
        readerStarved.Set();
      }
    }

    private void overwriteOldestEvent()
    {
      lock (administrationInProgressLock)
      {
        lock (administration)
        {
          administration.LastDeleteReason = DeleteReason.Overwritten;
          ++administration.NumberOfDeletedEventsOnFile;
          // Example: deleted goes from 3 to 4 with 3 exported; with no entry in flight exported
          // rises to 4, but with one in flight it stays 3 so the coming confirmation lands on 4.
          uint shouldHaveBeenExported = (eventOutForExport) ? (uint)1 : (uint)0;
          if (administration.NumberOfExportedEventsOnFile + shouldHaveBeenExported < administration.NumberOfDeletedEventsOnFile)
          {
            administration.NumberOfExportedEventsOnFile = administration.NumberOfDeletedEventsOnFile - shouldHaveBeenExported;
          }
          saveAdministration();
        }
      }
    }

    public void clearAll()
    {
      trimLogFile(clearAll: true);

      lock (administration)
      {
        administration.LastDeleteReason = DeleteReason.NoneDeleted;
        saveAdministration();
      }
    }

    public AuditLogEntry getNextEventForExport()
    {
      AuditLogEntry eventEntry = null;

      // Throws while an entry awaits confirmation; otherwise it waits for readerStarved, reopens
      // the log, skips the exported entries and reads the next. A null result leaves no entry in
      // flight.
      if (eventOutForExport)
      {
        throw new InvalidOperationException("Don't call again before previous event is delivered");
      }

      readerStarved.WaitOne();

      lock (administrationInProgressLock)
      {
        using (XmlReader reader = createReader(skipTo: PersistentNumberOfExportedEventsOnFile))
        {
          eventEntry = AuditLogEntry.FromXml(reader);
          eventOutForExport = (eventEntry != null);
          // At end of file the next call waits until addEntry or a trim signals.
          if (reader.EOF)
          {
            readerStarved.Reset();
          }
        }
      }

      return eventEntry;
    }

    public void addEntry(AuditLogEntry entry, ref bool firstOverwrite)
    {
      // After a log transfer, the last event in the log file indicates the transfer result. If it is subsequently
      // overwritten by a newly arriving event, it is important that we don't loose this information. positive or
      // negative response to a log transfer. Therefore we write event "Event overwrite" to the file first.
      if (EventsOnFile - PersistentNumberOfDeletedEventsOnFile >= maxEntries)
      {
        // True only for the first overwrite after a different delete reason, so the caller can
        // mark where a run of overwrites starts.
        firstOverwrite = (administration.LastDeleteReason != DeleteReason.Overwritten);
        overwriteOldestEvent();
      }

      using (XmlWriter writer = createWriter(WhichFile.Current))
      {
        entry.ToXml(writer, generateMessage: false);
        ++EventsOnFile;
      }

      // The file is compacted only past trimThreshold, so it is not rewritten on every overwrite
      // or export.
      if (PersistentNumberOfDeletedEventsOnFile > trimThreshold)
      {
        trimLogFile(clearAll: false);
      }

      readerStarved.Set();
    }

    /// <summary>
    /// Each read reopens the file from the start and skips skipTo entries, so the cost grows with
    /// the entries before the one wanted.
    /// </summary>
    private XmlReader createReader(uint skipTo = 0)
    {
      StreamReader sr = new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
      XmlReaderSettings settings = new XmlReaderSettings
      {
        ConformanceLevel = ConformanceLevel.Fragment,
        CloseInput = true,
        ValidationType = ValidationType.None,
        IgnoreWhitespace = true,
        CheckCharacters = false
      };

      XmlReader reader = XmlReader.Create(sr, settings);

      for (uint skip = 0; skip < skipTo; ++skip)
      {
        AuditLogEntry.SkipXml(reader);
      }

      return reader;
    }

    private XmlWriter createWriter(WhichFile whichFile = WhichFile.Current)
    {
      // On MD4000 testing was performed with power outage. Occasionally we ended up with the file still opened after powerup.
      // This was fixed by using FileShare ReadWrite. On other hardware this has not been seen, but creating the file could
      // fail while now easily be fixed by retrying.
      int retry = 0;

      // Up to 11 attempts with waits of 200, 400 and so on up to 2000 ms, about 11 seconds in all,
      // before the last exception is rethrown.
      do
      {
        try
        {
          StreamWriter sw = new StreamWriter(File.Open(whichFile == WhichFile.Current ? logPath : logTrimPath, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8);
          XmlWriterSettings settings = new XmlWriterSettings
          {
            ConformanceLevel = ConformanceLevel.Fragment,
            CloseOutput = true,
            Indent = true,
            OmitXmlDeclaration = true,
            CheckCharacters = false
          };
          return XmlWriter.Create(sw, settings);
        }
        catch (Exception)
        {
          if (++retry > 10)
          {
            throw;
          }
          System.Threading.Thread.Sleep(200 * retry);
        }
      } while (true);
    }

    private void createEmptyLog()
    {
      // See comment on createWriter
      int retry = 0;
      do
      {
        try
        {
          using (FileStream s = File.Create(logPath))
          {
            // Writes only whitespace, so the new log holds no entries.
            byte[] info = Encoding.ASCII.GetBytes("  \r\n");
            s.Write(info, 0, info.Length);
            s.Flush();
          }

          break;
        }
        catch (Exception)
        {
          if (++retry > 10)
          {
            throw;
          }
          System.Threading.Thread.Sleep(200 * retry);
        }
      } while (true);
    }

    private void deleteLogFile(string logPath)
    {
      // See comment on createWriter
      int retry = 0;
      do
      {
        try
        {
          File.Delete(logPath);
          break;
        }
        catch (Exception)
        {
          if (++retry > 10)
          {
            throw;
          }
          System.Threading.Thread.Sleep(200 * retry);
        }
      } while (true);
    }
  }
}
