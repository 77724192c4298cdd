/*
 * Collects audit events from service callers and from a Windows event source, and passes each one
 * to a single AuditLogger. Every call on that logger in this class runs inside an action scheduled
 * on mActiveObject. Most Log* methods build an AuditLogEntry from the caller's identity, outcome
 * and item, then hand it to one of two LogEntry overloads. With a host address the entry goes
 * through ResolveAndLogEntry; without one it goes straight to LogEntry. Most calls queue their
 * work and return at once, but GetAuditlogFile blocks on its result, and Stop waits for its queued
 * work before disconnecting the bridge and settings.
 */
using System;
using System.Collections.Generic;
using Ixvera.Ctlrsvc.Audit;
using Ixvera.IFace.Auditi;
using Ixvera.Proglibs.AO;
using Ixvera.Proglibs.Dus;
using Ixvera.Ctlrsvc.Aa2.src;

public class AuditServer : IAuditService
{
	/// <summary>
	/// Every access to the logger and to mServerSessions in this class happens inside an action
	/// scheduled here. Schedule returns a handle: Stop waits on it and GetAuditlogFile reads a
	/// result from it.
	/// </summary>
	readonly IActiveObject mActiveObject;
	/// <summary>
	/// Holds the sessions handed out by RegisterClient. Entries are added and removed only inside
	/// scheduled actions, never directly on a caller's thread.
	/// </summary>
	readonly List<AuditServerSession> mServerSessions;
	/// <summary>
	/// Logger wrapped by the active object. Read it through Value only inside scheduled actions, as
	/// every method here does.
	/// </summary>
	IInner<AuditLogger> mLogger;
	AuditSettings mAuditSettings;
	CosyBridge mCosyBridge;

	/// <summary>
	/// Feeds its events into EventLogSource_AuditEventAdded once the constructor subscribes and
	/// enables it. Stop disables it again.
	/// </summary>
	WindowsEventSource mEventLogSource = new WindowsEventSource();

	public AuditServer()
	{
		mServerSessions = new List<AuditServerSession>();
		Dus.Trace3("Creating active object");
		// Created before the logger because the logger is wrapped through this object's
		// CreateInner below.
		mActiveObject = ActiveObjectFactory.CreateActiveObject();

		mAuditSettings = new AuditSettings();
		mCosyBridge = new CosyBridge();
		// The logger shares mAuditSettings and mCosyBridge with this class. Stop disconnects both
		// only after the logger's stop event has been written.
		var auditLogger = new AuditLogger(mAuditSettings, mCosyBridge, "c:/ixvera/apps/loginaudit/", 10000);
		Dus.Trace2("Created audit logger");
		// From here on the logger is reached only through mLogger.Value. The local auditLogger is
		// still captured by the missed-events action below.
		mLogger = mActiveObject.CreateInner(auditLogger);

		// The handler is attached before Enabled is set, so no event raised after enabling lacks a
		// handler.
		mEventLogSource.AuditEventAdded += EventLogSource_AuditEventAdded;
		mEventLogSource.Enabled = true;

		// retrieve events that got lost while the AuditServer was stopped
		mActiveObject.Schedule(() =>
		{
			// Runs as a queued action rather than inline in the constructor. It passes the
			// timestamp the logger recorded for the previous session, so the source can look for
			// events after that point.
			mEventLogSource.GetMissedEvents(auditLogger.LastTimeStampPreviousSession);
		});
		
		Dus.Trace2("Created audit server");
	}

	public void Connect() { /* nothing to do */ }

	public void Stop()
	{
		Dus.Trace2();
		Dus.Trace2("Stopping logger");
		// Wait blocks until this action has run. That guarantees the stop event is logged before
		// the bridge and settings below are disconnected.
		mActiveObject.Schedule(() => {
		    // this needs to happen first to prevent windows events resulting from our
			// shutdown procedure to be logged (f.ex. the "sucessfully logged off from"
			// event that would be generated when AuditService stops writing to the network
			// share
			mEventLogSource.Enabled = false;
			mLogger.Value.LogStopEvent();
		}).Wait();

		Dus.Trace2("Logger stopped"); 

		// Disconnecting only after Wait returns keeps these objects usable for the logger's last
		// write.
		mCosyBridge.Disconnect();
		mAuditSettings.Disconnect();
	}

	/// <summary>
	/// Routes on the host name. For example, HostName "pc01" leads to ResolveAndLogEntry(entry,
	/// "pc01"), while a null or empty name goes to the plain LogEntry with no resolution.
	/// </summary>
	void EventLogSource_AuditEventAdded(object sender, AuditLogEntry auditEvent)
	{
		if (!String.IsNullOrEmpty(auditEvent.HostName))
		{
			LogEntry(auditEvent, auditEvent.HostName);
		}
		else
		{
			LogEntry(auditEvent);
		}
	}

	/// <summary>
	/// Queues resolution and writing, then returns before the entry is written, so callers get
	/// neither a result nor an error from the logger.
	/// </summary>
	void LogEntry(AuditLogEntry entry, string hostAddress)
	{
		mActiveObject.Schedule(() => { mLogger.Value.ResolveAndLogEntry(entry, hostAddress); });
	}

	/// <summary>
	/// Used for entries that have no requesting host, such as job status, system status, reinstall
	/// events and raw messages.
	/// </summary>
	void LogEntry(AuditLogEntry entry)
	{
		mActiveObject.Schedule(() => { mLogger.Value.LogEntry(entry); });
	}

	/// <summary>
	/// Blocks the caller on Result until the queued action has logged the retrieval and tried to
	/// save. The retrieval is logged before the save, so the request is recorded even if saving
	/// fails. A save exception is reported as non-fatal and returned as FileResult.Error instead of
	/// reaching the caller.
	/// </summary>
	public FileResult GetAuditlogFile(UserIdentification requestedBy, string filepath)
	{
		Dus.Trace2("Generating file");
		return mActiveObject.Schedule(() =>
		{
			var logEvent = new AuditLogEntry(AuditEventIdEx.LogRetrieved)
			{
				UserName = requestedBy.UserPrincipalName,
				Severity = AuditLogEntry.SeverityValue.High // audit sec-35
			};
			mLogger.Value.ResolveAndLogEntry(logEvent, requestedBy.HostAddress);

			FileResult result = FileResult.Success;
			try
			{
				mLogger.Value.SaveDocument(filepath);
			}
			catch (Exception e)
			{
				Dus.NonFatalException(e);
				result = FileResult.Error;
			}
			return result;

		}).Result;
	}

	public void ClearAuditlog(UserIdentification requestedBy)
	{
		Dus.Trace2();
		// Not awaited, so the caller returns before the log is cleared.
		mActiveObject.Schedule(() =>
		{
			mLogger.Value.ClearLog();

			// Built after ClearLog has run, so the emptied log still records who cleared it and
			// from which host.
			var logEvent = new AuditLogEntry(AuditEventIdEx.LogCleared)
			{
				UserName = requestedBy.UserPrincipalName,
				Severity = AuditLogEntry.SeverityValue.High // audit sec-35
			};
			mLogger.Value.ResolveAndLogEntry(logEvent, requestedBy.HostAddress);
		});
	}

	public void LogLogin(UserIdentification user, string warnings, EventOutcome outcome)
	{
		Dus.Trace2();
		// Severity is Medium for EventOutcome.Success and High for any other outcome.
		var entry = new AuditLogEntry(AuditEventIdEx.Login)
		{
			UserName = user.UserPrincipalName,
			Result = outcome.ToString(),
			Severity = outcome == EventOutcome.Success
				? AuditLogEntry.SeverityValue.Medium // audit sec-35
				: AuditLogEntry.SeverityValue.High
		};
		// With null or empty warnings, Item and ItemValue keep the entry's defaults.
		if (!String.IsNullOrEmpty(warnings))
		{
			entry.Item = "Warnings";
			entry.ItemValue = warnings;
		}
		LogEntry(entry, user.HostAddress);
	}

	internal void LogPasswordChange(UserIdentification user, EventOutcome outcome)
	{
		Dus.Trace2();
		var entry = new AuditLogEntry(AuditEventIdEx.PasswordChange)
		{
			UserName = user.UserPrincipalName,
			Result = outcome.ToString(),
			Severity = AuditLogEntry.SeverityValue.High // audit sec-35
		};
		LogEntry(entry, user.HostAddress);
	}


	public void LogLogout(UserIdentification user, EventOutcome outcome)
	{
		Dus.Trace2();
		// No Severity is set here, so the entry keeps whatever AuditLogEntry gives it by default.
		var entry = new AuditLogEntry(AuditEventIdEx.Logout)
		{
			UserName = user.UserPrincipalName,
			Result = outcome.ToString(),
		};
		LogEntry(entry, user.HostAddress);
	}

	public void LogSendUserPasswordResetEmail(string emailAddress, UserIdentification requestedBy, EventOutcome outcome)
	{
		Dus.Trace2();
		// The requester goes in UserName and the address the reset mail was sent to goes in
		// DestinationUser.
		var entry = new AuditLogEntry(AuditEventIdEx.SendUserPasswordResetEmail)
		{
			UserName = requestedBy.UserPrincipalName,
			DestinationUser = emailAddress,
			Result = outcome.ToString(),
			Severity = AuditLogEntry.SeverityValue.High // audit sec-35
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditDomainConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		Dus.Trace2();
		// Same shape as the other Edit* methods: the action goes into Item and the edited object's
		// name into ItemValue, and the entry is resolved against the requester's host.
		var entry = new AuditLogEntry(AuditEventIdEx.EditDomainConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditUserConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditUserConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditOperatorPanelConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditOperatorPanelConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditWorkflowConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditWorkflowConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogJobAction(UserIdentification requestedBy, List<Job> items, JobAction action)
	{
		// All entries for the list are built and written inside one scheduled action, so they run
		// as one block. An empty list writes nothing.
		mActiveObject.Schedule(() =>
		{
			foreach (var item in items)
			{
				var entry = new AuditLogEntry(AuditEventIdEx.JobAction)
				{
					UserName = requestedBy.UserPrincipalName,
					Item = action.ToString(),
					ItemValue = GetJobItemValue(item),
					DestinationUser  = item.Owner,
				};

				// ResolveEntry updates entry in place through ref. The plain LogEntry then writes
				// it without resolving again.
				mLogger.Value.ResolveEntry(ref entry, requestedBy.HostAddress);
				mLogger.Value.LogEntry(entry);
			}
		});
	}

	internal void LogEditCopyDestinationConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditCopyDestinationConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditScanProfilesConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditScanProfilesConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditTrustedCertificates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditTrustedCertificatesConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditIpsecConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditIpsecConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditSmbConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditSmbConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditFontConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditFontConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditSecureDocboxConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditSecureDocboxConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogJobStatusChanged(Job item, JobStatus status)
	{
		// Carries no user or host, so the entry takes the overload that skips resolution. The
		// job's owner is kept in DestinationUser.
		var entry = new AuditLogEntry(AuditEventIdEx.JobStatusChanged)
		{
			Item = status.ToString(),
			ItemValue = GetJobItemValue(item),
			DestinationUser = item.Owner,
		};
		LogEntry(entry);
	}

	/// <summary>
	/// Combines whichever of the two parts is present. Name "Scan" with Id "17" gives "Scan (17)",
	/// Name "Scan" with an empty Id gives "Scan", a null Name with Id "17" gives "17", and neither
	/// gives "".
	/// </summary>
	private string GetJobItemValue(Job job)
	{
		if (!String.IsNullOrEmpty(job.Name) && (!String.IsNullOrEmpty(job.Id)))
		{
			return job.Name + " (" + job.Id + ")";
		}
		else if (!String.IsNullOrEmpty(job.Name))
		{
			return job.Name;
		}
		else if (!String.IsNullOrEmpty(job.Id))
		{
			return job.Id;
		}
		else
		{
			return "";
		}
	}

	internal void LogSystemStatusChanged(string item, string status)
	{
		// The status goes into Item and the item name into ItemValue, the reverse of the parameter
		// order.
		var entry = new AuditLogEntry(AuditEventIdEx.SystemStatusChanged)
		{
			Item = status.ToString(),
			ItemValue = item,
		};
		LogEntry(entry);
	}

	internal void LogEditHotfolderConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditHotfolderConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditGroupConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditGroupConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditRemoteManagerConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditRemoteManagerConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditBackups(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditBackups)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditSystemUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditSystemUpdates)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditRemoteUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditRemoteUpdates)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogEditWindowsUpdates(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditWindowsUpdates)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	public void LogEditUserPassword(UserIdentification requestedBy, EventOutcome outcome)
	{
		Dus.Trace2();
		var entry = new AuditLogEntry(AuditEventIdEx.EditUserPassword)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Severity = AuditLogEntry.SeverityValue.High
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

    internal void LogActionTriggered(UserIdentification requestedBy, EventOutcome outcome, string actionId)
    {
        Dus.Trace2();
        var entry = new AuditLogEntry(AuditEventIdEx.ActionTriggered)
        {
            UserName = requestedBy.UserPrincipalName,
            Result = outcome.ToString(),
            Item = "action",
            ItemValue = actionId,
        };
        LogEntry(entry, requestedBy.HostAddress);
    }

	internal void LogSystemSecureWipe(UserIdentification requestedBy)
	{
		Dus.Trace2();
		var entry = new AuditLogEntry(AuditEventIdEx.SystemSecureWipe)
		{
			UserName = requestedBy.UserPrincipalName
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	internal void LogSystemReinstalled(ReinstallReason reason)
	{
		Dus.Trace2();
		AuditEventIdEx eventId;
		// Recovery and any value not listed both map to the recovery event id.
		switch (reason)
		{
			case ReinstallReason.Upgrade:
				eventId = AuditEventIdEx.HansiPlastReasonUpgrade;
				break;
			case ReinstallReason.Downgrade:
				eventId = AuditEventIdEx.HansiPlastReasonDowngrade;
				break;
			case ReinstallReason.WindowsUpdate:
				eventId = AuditEventIdEx.HansiPlastReasonWindowsUpdate;
				break;
			case ReinstallReason.Recovery:
			default:
				eventId = AuditEventIdEx.HansiPlastReasonRecovery;
				break;
		}

		var entry = new AuditLogEntry(eventId);
		LogEntry(entry);
	}

	internal void LogReinstallationConfirmed()
	{
		Dus.Trace2();
		var entry = new AuditLogEntry(AuditEventIdEx.HansiplastConfirmed);
		LogEntry(entry);
	}

	internal void LogIntegrityGuardTriggered()
	{
		Dus.Trace2();
		// The only system-originated entry here that sets High severity explicitly.
		var entry = new AuditLogEntry(AuditEventIdEx.IntegrityGuardTriggered) { Severity = AuditLogEntry.SeverityValue.High };
		LogEntry(entry);
	}


	internal void LogConfigurationChanged(UserIdentification requestedBy, List<ChangedItem> items)
	{
		Dus.Trace2();
		mActiveObject.Schedule(() =>
		{
			// Each item gets an entry of its own, so each item gives its own log line (the logger
			// keeps the last entry to drop duplicates). An empty list logs nothing.
			foreach (var item in items)
			{
				// A new entry is built on each pass, so no fields carry over from one item to the
				// next.
				var entry = new AuditLogEntry(AuditEventIdEx.ConfigurationChanged) { UserName = requestedBy.UserPrincipalName };
				mLogger.Value.ResolveEntry(ref entry, requestedBy.HostAddress);
				// These three fields are assigned after ResolveEntry, so whatever it sets on the
				// entry, they end up holding this item's values.
				entry.Result = item.Outcome.ToString();
				entry.Item = item.Item;
				entry.ItemValue = item.NewValue;
				mLogger.Value.LogEntry(entry);
			}
		});
	}


	public void LogRawMessage(string rawMessage, string serverTime, EventSeverity severity)
	{
		// Uses SeverityString and the caller-supplied ServerTime instead of the Severity enum, and
		// carries the message text in Item.
		var entry = new AuditLogEntry(AuditEventIdEx.Raw)
		{
			SeverityString = severity.ToString(),
			Item = rawMessage,
			ServerTime = serverTime

		};
		LogEntry(entry);
	}

	internal void LogEditWebdavConfiguration(UserIdentification requestedBy, string name, ActionDetail action, EventOutcome outcome)
	{
		var entry = new AuditLogEntry(AuditEventIdEx.EditWebdavConfiguration)
		{
			UserName = requestedBy.UserPrincipalName,
			Result = outcome.ToString(),
			Item = action.ToString(),
			ItemValue = name,
		};
		LogEntry(entry, requestedBy.HostAddress);
	}

	public IServerSession RegisterClient(string name)
	{
		Dus.Trace2();
		Dus.Trace3($"Registering client: {name}");

		AuditServerSession serverSession = null;
		try
		{
			// The session is created on the caller's thread but added to the list by a queued
			// action, so it may not be in mServerSessions yet when returned. If the constructor
			// throws, the exception goes to Dus.FatalException and serverSession is still null at
			// the return below.
			serverSession = new AuditServerSession(this, name);
			mActiveObject.Schedule(() => { mServerSessions.Add(serverSession); });
		}
		catch (Exception ex)
		{
			Dus.FatalException(ex);
		}

		Dus.Trace2($"Registered client: {name}");
		return serverSession;
	}

	internal void UnregisterClient(AuditServerSession auditServerSession)
	{
		Dus.Trace2($"Unregistering client: {auditServerSession.ClientName}");
		// Removal is queued and not awaited. Remove returns false and changes nothing when the
		// session is not in the list.
		mActiveObject.Schedule(() => { return mServerSessions.Remove(auditServerSession); });
	}

	public ISettings GetSettingsServer(string name)
	{
		Dus.Trace2($"REQ received from {name}");

		// Hands every caller the same settings object created in the constructor. This runs on the
		// caller's thread, not as a scheduled action.
		Dus.Assert(mAuditSettings != null, "failed, mAuditSettings was null. Connecting too early?");
		return mAuditSettings;
	}
}
