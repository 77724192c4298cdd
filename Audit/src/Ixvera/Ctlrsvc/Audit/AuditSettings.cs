/*
 * Loads the audit live-export settings from the persistent configuration tree and keeps two copies
 * of them: mCurrent matches what is stored, and mPending is what SetSetting edits. Settings are
 * addressed by keys that start with "property" and name a Configuration property after the first
 * colon, resolved by reflection. Each SetSetting queues a background pass that writes each changed
 * field to the output channel resource, copies mPending into mCurrent, and raises
 * LiveExportConfigured if any export field changed. The constructor opens a persist session, reads
 * the host name and serial number, and needs the output channel resource; Disconnect releases the
 * session.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using Ixvera.IFace.Auditi;
using Ixvera.IFace.Persisti;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Audit
{
  public sealed class AuditSettings : ISettings
  {
    #region constants
    #endregion

    #region instance variables
    public          string                  HostName                { get; private set; }
    /// <summary>
    /// Stays "0" when the system config resource is absent.
    /// </summary>
    public          string                  SerialNumber            { get; private set; } = "0";
    private readonly Ixvera.IFace.Persisti.IServerSession mPersistServerSession;
    /// <summary>
    /// Edited under updateLock by SetSetting; GetSetting reads it without the lock, so it can
    /// return values that are not yet applied.
    /// </summary>
    private          Configuration          mPending                = new Configuration();
    /// <summary>
    /// Holds the last applied values; ApplyChanges compares against it to decide which attributes
    /// to write.
    /// </summary>
    public           Configuration          mCurrent                = new Configuration();
    private          IResource              mExportConfig;
    private          object                 updateLock              = new object();
    #endregion instance variables

    #region properties
    #endregion properties

    #region events
    public event EventHandler LiveExportConfigured;
    #endregion events

    #region constructor
    public AuditSettings()
    {
      Dus.Trace2("");

      IPersist persist = PersistConnector.Connect();

      mPersistServerSession = persist.RegisterClient("AuditServer");
      IResource root = mPersistServerSession.GetRoot();

      IResource general = root.GetChildResource((int)Resources.RES_GENERAL);
      HostName = general.GetStringAttribute((int)Attributes.ATTR_HOSTNAME);   // Needs to be before change of host name

      bool exists;
      IResource systemConfig = root.GetChildResourceByPath("RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG", out exists);
      if (exists)
      {
        SerialNumber = systemConfig.GetStringAttribute((int)Attributes.ATTR_SERIAL_NUMBER);
      }

      // LoadConfiguration reads from this resource right after, so Dus.Fatal is called first if it
      // is missing.
      mExportConfig = root.GetChildResourceByPath("RES_CTLRSVC_SETTINGS/RES_AUDIT/RES_OUTPUT_CHANNEL", out exists);
      if (!exists)
      {
        Dus.Fatal("Could not get configuration");
      }

      LoadConfiguration();
    }
    #endregion constructor

    #region override methods
    #endregion override methods

    #region instance methods
    internal void Disconnect()
    {
      mExportConfig = null;

      mPersistServerSession.UnregisterClient();
    }
    #endregion instance methods

    #region public methods
    /// <summary>Gets possible values for a setting.</summary>
    /// <param name="key">Setting identification.</param>
    /// <returns>Possible values for the setting.</returns>
    public PossibleValues GetPossibleValues(string key)
    {
      Dus.Trace2("Not yet implemented");
      return new PossibleValues();
    }

    /// <summary>Gets settings.</summary>
    /// <param name="keys">Settings to fetch.</param>
    /// <returns>Settings.</returns>
    public List<SettingItem> GetSetting(List<String> keys)
    {
      List<SettingItem> result = new List<SettingItem>();

      foreach (var key in keys)
      {
        Dus.Trace2(string.Format("Get setting: [{0}]", key));
        // Example: key "property:LiveExportPort" takes the text after the first colon and reads
        // that property of mPending. A key with no colon gives IndexOf -1, so Substring(0) uses
        // the whole key as the name. Unknown names add no item.
        if (key.StartsWith("property"))
        {
          string propertyName = key.Substring(key.IndexOf(':') + 1);
          PropertyInfo pi = mPending.GetType().GetProperty(propertyName);
          if (pi != null)
          {
            string value = (string)Convert.ChangeType(pi.GetValue(mPending), TypeCode.String);
            SettingItem item = new SettingItem { Key = key, Value = value };
            result.Add(item);
          }
        }
      }
      return result;
    }

    /// <summary>Sets settings.</summary>
    /// <param name="items">Settings to set.</param>
    public void SetSetting(List<SettingItem> items)
    {
      // Held while mPending is edited, so an apply pass never copies a value it has not compared.
      lock (updateLock)
      foreach (var item in items)
      {
        Dus.Trace2(string.Format("Set setting: [{0}] = [{1}]", item.Key, item.Value));
        if (item.Key.StartsWith("property"))
        {
          string propertyName = item.Key.Substring(item.Key.IndexOf(':') + 1);
          PropertyInfo pi = mPending.GetType().GetProperty(propertyName);
          if (pi != null)
          {
            try
            {
              // Enums parse by name ignoring case, so "syslogudp" gives SyslogUDP; other types
              // convert from text, and a bad value such as "abc" for the port throws, is caught,
              // and leaves the old value.
              if (pi.PropertyType.IsEnum)
              {
                pi.SetValue(mPending, Enum.Parse(pi.PropertyType, item.Value, true));
              }
              else
              {
                pi.SetValue(mPending, Convert.ChangeType(item.Value, pi.PropertyType));
              }
            }
            catch (Exception)
            {
              Dus.Trace2("Invalid value ignored");
            }
          }
        }
      }

      // Runs after the lock is released; the apply pass later takes the same lock on a pool
      // thread.
      ApplyChanges();
    }
    #endregion public methods

    #region private methods
    private void LoadConfiguration()
    {
      mCurrent.LiveExportEnabled = mExportConfig.GetBooleanAttribute((int)Attributes.ATTR_ATTR_ENABLED);
      mCurrent.LiveExportHostName = mExportConfig.GetStringAttribute((int)Attributes.ATTR_SERVERNAME);
      mCurrent.LiveExportPort = mExportConfig.GetIntAttribute((int)Attributes.ATTR_PORT);
      // Any stored protocol other than UDP maps to TCP.
      var protocol = (RemChannelEnum)mExportConfig.GetIntAttribute((int)Attributes.ATTR_PROTOCOL);
      mCurrent.LiveExportProtocol = (protocol == RemChannelEnum.RES_PROT_SYSLOG_UDP) ? LiveExport.ProtocolType.SyslogUDP : LiveExport.ProtocolType.SyslogTCP;

      // Pending starts equal to current, so the first apply pass finds no changes.
      mPending.CopyFrom(mCurrent);
    }

    private void ApplyChanges()
    {
      // Runs asynchronously, so SetSetting returns before anything is persisted or the event is
      // raised.
      ThreadPool.QueueUserWorkItem(unused =>
      {
        lock (updateLock)
        {
          bool exportSettingsChanged = false;

          // Each field is written only when it differs, so setting the same values again writes
          // nothing and raises no event.
          if (mCurrent.LiveExportEnabled != mPending.LiveExportEnabled)
          {
            exportSettingsChanged = true;
            mExportConfig.SetBooleanAttribute((int)Attributes.ATTR_ATTR_ENABLED, mPending.LiveExportEnabled);
          }

          if (mCurrent.LiveExportHostName != mPending.LiveExportHostName)
          {
            exportSettingsChanged = true;
            mExportConfig.SetStringAttribute((int)Attributes.ATTR_SERVERNAME, mPending.LiveExportHostName);
          }

          if (mCurrent.LiveExportPort != mPending.LiveExportPort)
          {
            exportSettingsChanged = true;
            mExportConfig.SetIntAttribute((int)Attributes.ATTR_PORT, mPending.LiveExportPort);
          }

          if (mCurrent.LiveExportProtocol != mPending.LiveExportProtocol)
          {
            exportSettingsChanged = true;
            switch (mPending.LiveExportProtocol)
            {
              case LiveExport.ProtocolType.SyslogUDP:
                mExportConfig.SetIntAttribute((int)Attributes.ATTR_PROTOCOL, (int)RemChannelEnum.RES_PROT_SYSLOG_UDP);
                break;

              case LiveExport.ProtocolType.SyslogTCP:
                mExportConfig.SetIntAttribute((int)Attributes.ATTR_PROTOCOL, (int)RemChannelEnum.RES_PROT_SYSLOG_TCP);
                break;
            }
          }

          // Copied after the writes, so the next pass compares against what was just stored.
          mCurrent.CopyFrom(mPending);

          // Handlers run on the pool thread with updateLock held.
          if (exportSettingsChanged && LiveExportConfigured != null)
          {
            LiveExportConfigured(this, EventArgs.Empty);
          }
        }
      });
    }
    #endregion private methods
  }
}
