/*
 * Exercises the AA configuration client against the started host, covering users, groups,
 * memberships and privileges, the email address book and its CSV form, security settings, domains,
 * file sharing and hotfolders. Each test writes through the client in the mConfig field. It checks
 * the result either through the client's getters or by reading raw attribute values with a
 * separately registered persist session. The builder helpers fill fixed field values that the
 * assertions later compare against. The store is not reset between tests, so ids, counts and
 * settings are read before a change and compared relative to what was already there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixvera.Ctlrsvc.AA.Config.Connector;
using Ixvera.IFace.Aai;
using Ixvera.IFace.Persisti;
using Ixvera.IFace.Userlogin;
using Ixvera.ctlrsvc.Persist.Types;
using Xunit;

/// <summary>
/// The AA configuration as a client reaches it, through the connector of the started
/// host. The store is shared by the whole process, so every test uses fresh names and reads what
/// it wrote relative to what was there.
/// </summary>
[Collection("Host")]
public class ConfigTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test asks the connector for
    /// the client again through this initializer.
    /// </summary>
    private readonly IPersistClient mConfig = AAConfigurationConnector.GetAAConfiguration();

    /// <summary>
    /// Yields "t" plus the first ten lowercase hex digits of a new GUID, 11 characters in all.
    /// Because the letters are lowercase, ToUpper gives a different string that matches only when
    /// case is ignored, which the duplicate-name test relies on.
    /// </summary>
    private static string Fresh()
    {
        return "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
    }

    /// <summary>
    /// Name is USER_DEFINED, so CustomName carries the real name. The password "hash1", the "Full "
    /// prefix and the derived address are the exact values the first test reads back.
    /// </summary>
    private static LocalUser NewUser(string name, string password = "hash1")
    {
        return new LocalUser
        {
            Name = UserName.USER_DEFINED, CustomName = name, Password = password, FullName = "Full " + name,
            Description = "d", EmailAddress = name + "@example.com", Enabled = true
        };
    }

    /// <summary>
    /// The params array is copied into a list, so a call with no privileges gives a group with an
    /// empty list rather than null.
    /// </summary>
    private static Group NewGroup(string name, params Privilege[] privileges)
    {
        return new Group { Name = GroupName.USER_DEFINED_LOCAL, CustomName = name, Description = "d", Privileges = privileges.ToList() };
    }

    /// <summary>
    /// Asserts the add succeeded and then reads the id from the object that was passed in, so
    /// AddUser is expected to assign the new id in place.
    /// </summary>
    private int AddUser(string name)
    {
        var user = NewUser(name);
        Assert.Equal(EditUserResult.OK, mConfig.AddUser(user));
        return user.Id.Value;
    }

    /// <summary>
    /// Same pattern as AddUser: the group object passed in is expected to carry its new id after a
    /// successful add.
    /// </summary>
    private int AddGroup(Group group)
    {
        Assert.Equal(EditGroupResult.OK, mConfig.AddGroup(group));
        return group.Id.Value;
    }

    /// <summary>
    /// Reads a stored attribute by path directly from the persist store, bypassing the AA client,
    /// with a fresh "test" registration on each call. The found flag is discarded, so callers
    /// compare only the returned string.
    /// </summary>
    private static string StoreValue(string path)
    {
        bool found;
        return PersistConnector.Connect().RegisterClient("test").GetStringAttributeByPathUnconverted(path, out found);
    }

    /// <summary>
    /// Maps the arguments in order onto UserId, EmailAdddress and UserDisplayName, and the filter
    /// and delete tests match on those fields.
    /// </summary>
    private static EmailRecipient Recipient(string ruid, string address, string comment)
    {
        return new EmailRecipient { UserId = ruid, EmailAdddress = address, UserDisplayName = comment };
    }

    /// <summary>
    /// Sets every field that the domain read-back asserts compare. The suffix, host, port,
    /// detected-host flag, login name, password and search base are left unset so that a later test
    /// can check they come back absent.
    /// </summary>
    private static Domain NewDomain(string name)
    {
        return new Domain
        {
            DomainName = name, Description = "d", FullyQualifiedDomainName = name + ".example.com",
            AuthenticationStrategy = DomainAuthenticationStrategy.KERBEROS, EnableForOperatorLogin = true,
            OperatorLoginSearchFilter = "(uid=%s)", DisplayNameAttribute = "cn", MemberOfAttribute = "memberOf",
            GroupsSearchFilter = "(objectClass=group)", GroupNameAttribute = "name", GroupDescriptionAttribute = "description",
            GroupDistinguishedNameAttribute = "distinguishedName", EnableForScanToEmail = true, EmailAddressAttribute = "mail",
            ScanToEmailSearchFilter = "(mail=*)", MaxNofEntries = 50, Timeout = 30, NfcCardIdSearchFilter = "(card=%s)"
        };
    }

    /// <summary>
    /// Follows one local user through add, read, lookups, raw SAM attributes, update, password
    /// change, disable and removal, all on the same id.
    /// </summary>
    [Fact]
    public void LocalUserIsAddedReadUpdatedDisabledAndRemoved()
    {
        string name = Fresh();
        var user = NewUser(name);
        // UseOtp is set before the add so that the read-back and UseOneTimePassword can show the
        // flag was stored.
        user.UseOtp = true;
        Assert.Equal(EditUserResult.OK, mConfig.AddUser(user));
        int id = user.Id.Value;

        LocalUser read = mConfig.GetLocalUser(id);
        // The seven fields are compared as one array, so a single mismatch reports all of them
        // together.
        Assert.Equal(new object[] { UserName.USER_DEFINED, name, "hash1", "Full " + name, name + "@example.com", true, true },
            new object[] { read.Name, read.CustomName, read.Password, read.FullName, read.EmailAddress, read.Enabled, read.UseOtp });
        Assert.Contains(mConfig.GetLocalUsers(), u => u.Id == id && u.CustomName == name);
        bool found;
        // The lookup uses the uppercased name, so finding the id here means login-name lookup
        // ignores case.
        Assert.Equal(id, mConfig.GetUserId(new UserLoginId { Name = UserName.USER_DEFINED, CustomName = name.ToUpper() }, out found));
        Assert.True(found);
        Assert.Equal(name + "@example.com", mConfig.GetEmailAddress(id));
        Assert.True(mConfig.UseOneTimePassword(id));
        // A freshly added user is expected to have SAM id 0 and binding None until the store
        // attributes below are written.
        Assert.Equal(0, mConfig.GetSamId(id));
        Assert.Equal(aaLicenseBindingType.None, mConfig.GetSamBindingType(id));
        bool stored;
        // Walks the raw resource tree to the user list and picks the child whose ATTR_RUID equals
        // the id as a string. The next two writes therefore go around the client entirely.
        IResource userResource = PersistConnector.Connect().RegisterClient("test")
            .GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_AA/RES_LIST_USER_ACCOUNTS", out stored)
            .GetChildResourceByAttributeValue((int)Attributes.ATTR_RUID, id.ToString(), out stored);
        userResource.SetStringAttributeUnconverted((int)Attributes.ATTR_SAM_BINDING_TYPE, "hwhash");
        userResource.SetStringAttributeUnconverted((int)Attributes.ATTR_SAMID, "42");
        // The getters must now reflect values written outside the client, with "hwhash" mapping to
        // HardwareHash and "42" parsed to 42.
        Assert.Equal(aaLicenseBindingType.HardwareHash, mConfig.GetSamBindingType(id));
        Assert.Equal(42, mConfig.GetSamId(id));

        read.FullName = "Renamed";
        read.UseOtp = false;
        // Updates through the object read earlier, which still carries the id, so the update finds
        // the existing user.
        Assert.Equal(EditUserResult.OK, mConfig.UpdateUser(read));
        Assert.Equal("Renamed", mConfig.GetFullUserName(id));
        Assert.False(mConfig.UseOneTimePassword(id));

        mConfig.UpdateUserPassword(id, "hash2");
        Assert.Equal("hash2", mConfig.GetEncryptedUserPassword(id));
        // A password change through UpdateUserPassword sets a timestamp, whereas the plain add
        // left it at MinValue.
        Assert.NotEqual(DateTime.MinValue, mConfig.GetPasswordTimestamp(id));

        Assert.True(mConfig.IsAccountEnabled(id));
        mConfig.DisableAccount(id);
        Assert.False(mConfig.IsAccountEnabled(id));

        mConfig.RemoveUsers(new List<int> { id });
        Assert.DoesNotContain(mConfig.GetLocalUsers(), u => u.Id == id);
        // Updating through the stale object after removal is expected to report
        // USER_DOES_NOT_EXIST and not recreate the user.
        Assert.Equal(EditUserResult.USER_DOES_NOT_EXIST, mConfig.UpdateUser(read));
        // Only the found flag matters here; the returned id is ignored.
        mConfig.GetUserId(new UserLoginId { Name = UserName.USER_DEFINED, CustomName = name }, out found);
        Assert.False(found);
    }

    /// <summary>
    /// Adds a group with two privileges, updates its description and privilege list, and removes
    /// it.
    /// </summary>
    [Fact]
    public void GroupIsAddedUpdatedWithItsPrivilegesAndRemoved()
    {
        string name = Fresh();
        int id = AddGroup(NewGroup(name, Privilege.PRIV_PM, Privilege.PRIV_FDC));

        Group read = mConfig.GetGroups().Single(g => g.Id == id);
        Assert.Equal(name, read.CustomName);
        // List equality is order-sensitive, so the stored privileges are expected to come back in
        // the order given.
        Assert.Equal(new List<Privilege> { Privilege.PRIV_PM, Privilege.PRIV_FDC }, read.Privileges);

        read.Description = "changed";
        // The new list replaces the old one entirely, and the check below expects only
        // PRIV_OPERATE to remain.
        read.Privileges = new List<Privilege> { Privilege.PRIV_OPERATE };
        Assert.Equal(EditGroupResult.OK, mConfig.UpdateGroup(read));
        Group updated = mConfig.GetGroups().Single(g => g.Id == id);
        Assert.Equal("changed", updated.Description);
        Assert.Equal(new List<Privilege> { Privilege.PRIV_OPERATE }, updated.Privileges);

        mConfig.RemoveGroups(new List<int> { id });
        Assert.DoesNotContain(mConfig.GetGroups(), g => g.Id == id);
        Assert.Equal(EditGroupResult.GROUP_DOES_NOT_EXIST, mConfig.UpdateGroup(updated));
    }

    /// <summary>
    /// Sets membership from the user side and from the group side, and reads users' privileges and
    /// groups' privileges by id and by domain name.
    /// </summary>
    [Fact]
    public void MembershipGivesTheUsersGroupsAndPrivileges()
    {
        int user = AddUser(Fresh());
        int groupA = AddGroup(NewGroup(Fresh(), Privilege.PRIV_PM));
        int groupB = AddGroup(NewGroup(Fresh(), Privilege.PRIV_FDC));
        var domainGroup = NewGroup(Fresh(), Privilege.PRIV_ALARM_ACK);
        // A domain group is found later by its fully qualified domain name plus distinguished
        // name, not by id.
        domainGroup.Name = GroupName.USER_DEFINED_DOMAIN;
        domainGroup.FullyQualifiedDomainName = "corp.example.com";
        domainGroup.DistinguishedName = "CN=" + domainGroup.CustomName + ",DC=corp,DC=example,DC=com";
        AddGroup(domainGroup);

        Assert.Equal(EditGroupMembershipResult.OK, mConfig.SetUserGroupMembership(user, new List<int> { groupA }));
        List<int> removed;
        // Setting groupB's member list to just this user reports in removed the users taken out of
        // groupB.
        Assert.Equal(EditGroupMembershipResult.OK, mConfig.SetGroupMembers(groupB, new List<int> { user }, out removed));

        // The user ends in both groups, in this order, so setting groupB's members added to the
        // user's groups instead of replacing them.
        Assert.Equal(new[] { groupA, groupB }, mConfig.GetUserGroupMembership(user));
        Assert.DoesNotContain(user, removed);
        // Expects removed to hold one entry for every other local user, which is the local user
        // count minus this one user.
        Assert.Equal(mConfig.GetLocalUsers().Count - 1, removed.Count);
        // Sorted before comparing because the order of a privilege union is not asserted.
        Assert.Equal(new List<Privilege> { Privilege.PRIV_PM, Privilege.PRIV_FDC }, mConfig.GetUserPrivileges(new List<int> { user }).OrderBy(p => p));
        Assert.Equal(new List<Privilege> { Privilege.PRIV_FDC }, mConfig.GetGroupPrivileges(new List<int> { groupB }));
        Assert.Equal(new List<Privilege> { Privilege.PRIV_ALARM_ACK },
            mConfig.GetGroupPrivileges("corp.example.com", new List<string> { domainGroup.DistinguishedName }));

        // Removing groupA also drops it from the user's membership without any separate membership
        // call.
        mConfig.RemoveGroups(new List<int> { groupA });
        Assert.Equal(new[] { groupB }, mConfig.GetUserGroupMembership(user));
    }

    /// <summary>
    /// Adds and deletes one recipient, then round-trips the whole book through a CSV file and
    /// SetEmailAddressList.
    /// </summary>
    [Fact]
    public void EmailAddressBookIsFilteredAddedDeletedAndWrittenAsAWholeList()
    {
        string ruid = Fresh();
        var recipient = Recipient(ruid, ruid + "@example.com", "Ann");
        mConfig.AddEmailAddresses(new List<EmailRecipient> { recipient });
        // With onlyCheckUserId true, the filter string is matched against UserId, so the fresh
        // ruid selects exactly this entry.
        EmailRecipient read = mConfig.GetEmailAddresses(ruid, true).Single();
        Assert.Equal(new[] { ruid, ruid + "@example.com", "Ann" }, new[] { read.UserId, read.EmailAdddress, read.UserDisplayName });

        mConfig.DeleteEmailAddresses(new List<EmailRecipient> { recipient });
        Assert.Empty(mConfig.GetEmailAddresses(ruid, true));

        // The whole list out to a file, one row added, and back in.
        CsvTable table = mConfig.GetEmailAddressList();
        // Only two values are given, so the third column, the comment, is left empty in the added
        // row.
        table.Rows.Add(ruid, ruid + "@example.com");
        string path = Path.GetTempFileName();
        Assert.Equal(Result.Success, table.Write(path));
        // Three columns, matching user id, address and comment in the written file.
        var fromFile = new CsvTable(3);
        Assert.Equal(Result.Success, fromFile.Read(path));
        mConfig.SetEmailAddressList(fromFile);
        File.Delete(path);

        // The stored book must have exactly the size of the table that was written, with nothing
        // lost or doubled.
        Assert.Equal(table.Size, mConfig.GetEmailAddressList().Size);
        read = mConfig.GetEmailAddresses(ruid, true).Single();
        // The row had no comment, and after the round trip its display name is expected to be the
        // address itself.
        Assert.Equal(ruid + "@example.com", read.UserDisplayName);
        mConfig.DeleteEmailAddresses(new List<EmailRecipient> { read });
        Assert.Empty(mConfig.GetEmailAddresses(ruid, true));
    }

    /// <summary>
    /// Covers CSV parsing of quotes, the ';' and ',' separators, blank lines and short rows,
    /// writing a field that contains separators, and the result codes for broken or missing files.
    /// </summary>
    [Fact]
    public void CsvFileIsReadWithQuotesBothSeparatorsAndShortRowsAndBadFilesGiveTheirResults()
    {
        string path = Path.GetTempFileName();
        // The first row mixes ';' and ',' as separators around a quoted address, the blank line is
        // expected to be skipped, and the last row has only two fields.
        File.WriteAllText(path, "1;\"a@example.com\",Ann\n\n2,b@example.com\n");
        var table = new CsvTable(3);
        Assert.Equal(Result.Success, table.Read(path));
        Assert.Equal(new object[] { "1", "a@example.com", "Ann" }, table.Rows[0].ItemArray);
        // The missing third field of a short row is read as DBNull.Value, not as an empty string.
        Assert.Equal(new object[] { "2", "b@example.com", DBNull.Value }, table.Rows[1].ItemArray);
        // The same file read with a second argument of 3 is expected not to succeed.
        Assert.NotEqual(Result.Success, new CsvTable(3).Read(path, 3));

        // A field with separators is written in quotes and read back whole.
        var written = new CsvTable(3);
        // The comment contains both ',' and ';', so Write must quote it for Read to return the
        // same three values.
        written.Rows.Add("3", "c@example.com", "Doe, Ann; ops");
        Assert.Equal(Result.Success, written.Write(path));
        var back = new CsvTable(3);
        Assert.Equal(Result.Success, back.Read(path));
        Assert.Equal(written.Rows[0].ItemArray, back.Rows[0].ItemArray);

        // An opening quote is never closed before the end of the file.
        File.WriteAllText(path, "3,\"c@example.com\n");
        Assert.Equal(Result.Error_UnterminatedQuote, new CsvTable(3).Read(path));
        Assert.Equal(Result.Error_ErrorReadingFile, new CsvTable(3).Read(path + ".missing"));
        // path + ".missing" is not a directory, so the combined file path cannot be created.
        Assert.Equal(Result.Error_ErrorWritingFile, table.Write(Path.Combine(path + ".missing", "book.csv")));
        File.Delete(path);
    }

    /// <summary>
    /// Writes every security setting and reads it back, and compares settings this test does not
    /// write against raw store values.
    /// </summary>
    [Fact]
    public void SecuritySettingsReadBackWhatWasSet()
    {
        // The flag is the opposite of the current session-timer flag, so at least that setting
        // really changes during the run.
        bool on = !mConfig.GetUserSessionExpirationTimersEnabled();
        // Each setting gets a distinct offset from 0 to 6, so swapped getters would mismatch. For
        // example, a timer of 60 gives 67, a minimum length of 69, a warning age of 72 and an
        // unknown-card group of 73.
        int number = mConfig.GetUserSessionExpirationTimer() + 7;
        string name = Fresh();

        mConfig.SetAuthenticationMode(AuthenticationMode.MIXED);
        mConfig.SetUserSessionExpirationTimersEnabled(on);
        mConfig.SetUserSessionExpirationTimer(number);
        mConfig.SetDisableUserAfterTooManyFailedPasswordAttempts(on);
        mConfig.SetMaxNofFailedPasswordAttempts(number + 1);
        mConfig.SetCheckPasswordComplexityEnabled(on);
        mConfig.SetCheckPasswordTypableEnabled(on);
        mConfig.SetPasswordMinLength(number + 2);
        mConfig.SetPasswordRequireMixed(on);
        mConfig.SetPasswordMinDigits(number + 3);
        mConfig.SetPasswordMinSpecial(number + 4);
        mConfig.SetPasswordWarnAgeDays(number + 5);
        mConfig.SetRequireFullyQualifiedJobOwner(on);
        mConfig.SetEnableSmartCardPinCode(on);
        mConfig.SetEnableNfcCardPinCode(on);
        mConfig.SetGroupForUnknownSmartCardGroups(number + 6);
        mConfig.SetEnableGroupForUnknownSmartCardGroups(on);
        mConfig.SetEncryptedClusterKey("key" + name);
        mConfig.SetClusterName(name);

        Assert.Equal(AuthenticationMode.MIXED, mConfig.GetAuthenticationMode());
        Assert.Equal(new object[] { on, number, on, number + 1, on, on, number + 2, on, number + 3, number + 4, number + 5 },
            new object[]
            {
                mConfig.GetUserSessionExpirationTimersEnabled(), mConfig.GetUserSessionExpirationTimer(),
                mConfig.GetDisableUserAfterTooManyFailedPasswordAttempts(), mConfig.GetMaxNofFailedPasswordAttempts(),
                mConfig.GetCheckPasswordComplexityEnabled(), mConfig.GetCheckPasswordTypableEnabled(),
                mConfig.GetPasswordMinLength(), mConfig.GetPasswordRequireMixed(), mConfig.GetPasswordMinDigits(),
                mConfig.GetPasswordMinSpecial(), mConfig.GetPasswordWarnAgeDays()
            });
        Assert.Equal(new object[] { on, on, on, number + 6, on, "key" + name, name },
            new object[]
            {
                mConfig.GetRequireFullyQualifiedJobOwner(), mConfig.GetEnableSmartCardPinCode(), mConfig.GetEnableNfcCardPinCode(),
                mConfig.GetGroupForUnknownSmartCardGroups(), mConfig.GetEnableGroupForUnknownSmartCardGroups(),
                mConfig.GetEncryptedClusterKey(), mConfig.GetClusterName()
            });
        // These values are only read, so they are checked against what the store holds. The
        // SAM-only flag is true exactly when the raw string is "1".
        Assert.Equal(StoreValue("rem:/RES_CTLRSVC_SETTINGS/RES_AA/ATTR_SAM_ONLY_AUTHENTICATION") == "1", mConfig.GetSamOnlyAuthentication());
        Assert.Equal(StoreValue("rem:/RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG/ATTR_SERIAL_NUMBER"), mConfig.GetProductSerialNumber());
        Assert.Equal(StoreValue("rem:/RES_SERVICES_SETTINGS/ATTR_CONTROLLER_HARDWARE_HASH"), mConfig.GetControllerHardwareHash());
        // A fixed expiration of 14400 seconds, which is 4 hours, is expected.
        Assert.Equal(14400, mConfig.GetOtpExpirationTimeInSeconds());
    }

    /// <summary>
    /// Saves a domain twice under one key, checks that the second save replaces the first, reads
    /// every field back and deletes the domain.
    /// </summary>
    [Fact]
    public void DomainIsSavedReplacedByTheSameKeyReadAndDeleted()
    {
        // Uses one above the highest existing key, or 1 when there is none, because
        // DefaultIfEmpty(0) keeps Max from throwing on an empty set.
        int key = mConfig.GetDomainsFromRem().Keys.DefaultIfEmpty(0).Max() + 1;
        Domain domain = NewDomain(Fresh());
        domain.UserNameSuffix = "corp.example.com";
        domain.HostName = "dc1";
        domain.Port = 636;
        domain.IsHostChosenFromDetectedList = true;
        domain.LoginUserName = "reader";
        domain.LoginPassword = "secret";
        domain.SearchBase = "DC=corp";
        mConfig.SaveDomainOnRem(key, domain);
        int count = mConfig.GetDomainsFromRem().Count;

        domain.Description = "second";
        mConfig.SaveDomainOnRem(key, domain);
        Dictionary<int, Domain> domains = mConfig.GetDomainsFromRem();
        // The second save under the same key must leave the count unchanged, so it overwrote the
        // entry instead of adding one.
        Assert.Equal(count, domains.Count);
        Domain read = domains[key];
        Assert.Equal(new object[] { domain.DomainName, "second", domain.FullyQualifiedDomainName, "corp.example.com", "dc1", 636, true },
            new object[] { read.DomainName, read.Description, read.FullyQualifiedDomainName, read.UserNameSuffix, read.HostName, read.Port, read.IsHostChosenFromDetectedList });
        Assert.Equal(new object[] { DomainAuthenticationStrategy.KERBEROS, "reader", "secret", "DC=corp", true, "(uid=%s)", "cn", "memberOf" },
            new object[] { read.AuthenticationStrategy, read.LoginUserName, read.LoginPassword, read.SearchBase, read.EnableForOperatorLogin, read.OperatorLoginSearchFilter, read.DisplayNameAttribute, read.MemberOfAttribute });
        Assert.Equal(new object[] { "(objectClass=group)", "name", "description", "distinguishedName", true, "mail", "(mail=*)", 50, 30, "(card=%s)" },
            new object[] { read.GroupsSearchFilter, read.GroupNameAttribute, read.GroupDescriptionAttribute, read.GroupDistinguishedNameAttribute, read.EnableForScanToEmail, read.EmailAddressAttribute, read.ScanToEmailSearchFilter, read.MaxNofEntries, read.Timeout, read.NfcCardIdSearchFilter });

        mConfig.DeleteDomainsOnRem(new List<int> { key });
        Assert.False(mConfig.GetDomainsFromRem().ContainsKey(key));
    }

    /// <summary>
    /// The hotfolder input channel's enabled attribute is expected to be "1" while either kind of
    /// file sharing is on, and "0" once both are off.
    /// </summary>
    [Fact]
    public void HotfolderInputChannelIsOnWhileSmbOrWebdavSharingIsOn()
    {
        const string channel = "rem:/RES_LIST_INPUT_CHANNELS/RES_INPUT_CHANNEL/ATTR_ATTR_ENABLED";
        // WebDAV is turned off first, so the first check sees SMB alone keeping the channel on.
        mConfig.SetWebdavFilesharingEnabled(false);
        mConfig.SetSmbFilesharingEnabled(true);
        Assert.Equal(new object[] { true, false, "1" }, new object[] { mConfig.GetSmbFilesharingEnabled(), mConfig.GetWebdavFilesharingEnabled(), StoreValue(channel) });

        // WebDAV is switched on before SMB is switched off, so one of the two is on at every step.
        mConfig.SetWebdavFilesharingEnabled(true);
        mConfig.SetSmbFilesharingEnabled(false);
        Assert.Equal(new object[] { false, true, "1" }, new object[] { mConfig.GetSmbFilesharingEnabled(), mConfig.GetWebdavFilesharingEnabled(), StoreValue(channel) });

        mConfig.SetWebdavFilesharingEnabled(false);
        // With both switched off, the raw channel attribute must drop to "0".
        Assert.Equal("0", StoreValue(channel));
    }

    /// <summary>
    /// Gathers every hotfolder through the callback into a dictionary keyed by id and passes out
    /// the next id that GetAllHotfolders returns. A repeated id would make Dictionary.Add throw.
    /// </summary>
    private Dictionary<int, Tuple<string, string, int?>> Hotfolders(out int nextId)
    {
        var found = new Dictionary<int, Tuple<string, string, int?>>();
        nextId = mConfig.GetAllHotfolders((id, name, workflow, group) => found.Add(id, Tuple.Create(name, workflow, group)));
        return found;
    }

    [Fact]
    public void HotfolderIsAddedUpdatedWithAndWithoutAGroupListedAndDeleted()
    {
        int id;
        // Only the next free id is used here, and it becomes the new hotfolder's id.
        Hotfolders(out id);
        string name = Fresh();
        mConfig.AddHotfolder(id, name, "wf", null);
        int next;
        Assert.Equal(Tuple.Create(name, "wf", (int?)null), Hotfolders(out next)[id]);
        // After adding at id, the next free id must be id + 1.
        Assert.Equal(id + 1, next);

        mConfig.UpdateHotfolder(id, name + "2", "wf2", 1);
        Assert.Equal(Tuple.Create(name + "2", "wf2", (int?)1), Hotfolders(out next)[id]);
        // Setting the group back to null must clear it, not keep the earlier 1.
        mConfig.UpdateHotfolder(id, name + "3", "wf3", null);
        Assert.Equal(Tuple.Create(name + "3", "wf3", (int?)null), Hotfolders(out next)[id]);

        mConfig.DeleteHotfolder(id);
        Assert.False(Hotfolders(out next).ContainsKey(id));
    }

    /// <summary>
    /// Checks that new user and group ids are above all existing ones and that the id of a
    /// just-removed record is not handed out again.
    /// </summary>
    [Fact]
    public void IdsAreHandedOutAboveTheLastOneAndARemovedIdIsNotReused()
    {
        // Max throws on an empty sequence, so this needs at least one local user already stored.
        int highestUser = mConfig.GetLocalUsers().Max(u => u.Id.Value);
        int first = AddUser(Fresh());
        int second = AddUser(Fresh());
        mConfig.RemoveUsers(new List<int> { second });
        Assert.True(first > highestUser);
        // For example, if first is 11 and second is 12, removing 12 and adding again must give 13,
        // not 12 again.
        Assert.Equal(new[] { first + 1, second + 1 }, new[] { second, AddUser(Fresh()) });

        int highestGroup = mConfig.GetGroups().Max(g => g.Id.Value);
        int firstGroup = AddGroup(NewGroup(Fresh()));
        int secondGroup = AddGroup(NewGroup(Fresh()));
        mConfig.RemoveGroups(new List<int> { secondGroup });
        Assert.True(firstGroup > highestGroup);
        // Same check for groups: the id freed by removing secondGroup must be skipped.
        Assert.Equal(new[] { firstGroup + 1, secondGroup + 1 }, new[] { secondGroup, AddGroup(NewGroup(Fresh())) });
    }

    /// <summary>
    /// Duplicate names are refused when case is ignored, on add and on rename, and a group may
    /// still be renamed to its own name in other case.
    /// </summary>
    [Fact]
    public void DuplicateUserAndGroupNamesAreRefusedIgnoringCase()
    {
        string name = Fresh();
        AddUser(name);
        var duplicate = NewUser(name.ToUpper());
        Assert.Equal(EditUserResult.DUPLICATE_USER_NAME, mConfig.AddUser(duplicate));
        // A refused add leaves no id on the object.
        Assert.False(duplicate.HasId);
        LocalUser other = mConfig.GetLocalUser(AddUser(Fresh()));
        other.CustomName = name.ToUpper();
        Assert.Equal(EditUserResult.DUPLICATE_USER_NAME, mConfig.UpdateUser(other));

        var group = NewGroup(Fresh());
        AddGroup(group);
        var duplicateGroup = NewGroup(group.CustomName.ToUpper());
        Assert.Equal(EditGroupResult.DUPLICATE_GROUP_NAME, mConfig.AddGroup(duplicateGroup));
        Assert.False(duplicateGroup.HasId);
        var otherGroup = NewGroup(Fresh());
        AddGroup(otherGroup);
        otherGroup.CustomName = group.CustomName.ToUpper();
        Assert.Equal(EditGroupResult.DUPLICATE_GROUP_NAME, mConfig.UpdateGroup(otherGroup));
        // Only the case of the group's own name changes, so the duplicate check is expected to
        // leave out the group being updated.
        group.CustomName = group.CustomName.ToUpper();
        Assert.Equal(EditGroupResult.OK, mConfig.UpdateGroup(group));
    }

    /// <summary>
    /// Membership lists drop repeated ids and removed groups. Calls naming a removed user or group
    /// report an error and leave nothing behind.
    /// </summary>
    [Fact]
    public void MembershipDropsUnknownGroupsAndRepeatedIds()
    {
        int user = AddUser(Fresh());
        int group = AddGroup(NewGroup(Fresh()));
        int removedGroup = AddGroup(NewGroup(Fresh()));
        mConfig.RemoveGroups(new List<int> { removedGroup });
        int removedUser = AddUser(Fresh());
        mConfig.RemoveUsers(new List<int> { removedUser });

        // The list names the group twice plus a removed group, and the stored membership must be
        // that one group once.
        Assert.Equal(EditGroupMembershipResult.OK, mConfig.SetUserGroupMembership(user, new List<int> { group, removedGroup, group }));
        Assert.Equal(new[] { group }, mConfig.GetUserGroupMembership(user));
        List<int> removed;
        Assert.Equal(EditGroupMembershipResult.OK, mConfig.SetGroupMembers(group, new List<int> { user, user }, out removed));
        Assert.Equal(new[] { group }, mConfig.GetUserGroupMembership(user));

        // Even on failure, removed is set to an empty list, not left null.
        Assert.Equal(EditGroupMembershipResult.GROUP_DOES_NOT_EXIST, mConfig.SetGroupMembers(removedGroup, new List<int> { user }, out removed));
        Assert.Empty(removed);
        Assert.Equal(EditGroupMembershipResult.USER_DOES_NOT_EXIST, mConfig.SetUserGroupMembership(removedUser, new List<int> { group }));
        Assert.Empty(mConfig.GetUserGroupMembership(removedUser));

        // An empty member list clears the group and reports the user as removed.
        Assert.Equal(EditGroupMembershipResult.OK, mConfig.SetGroupMembers(group, new List<int>(), out removed));
        Assert.Contains(user, removed);
        Assert.Empty(mConfig.GetUserGroupMembership(user));
    }

    /// <summary>
    /// Privileges from several users or groups are merged without repeats, and repeated or unknown
    /// ids are ignored.
    /// </summary>
    [Fact]
    public void PrivilegesOfUsersAndGroupsAreTheirUnionWithoutRepeats()
    {
        int groupA = AddGroup(NewGroup(Fresh(), Privilege.PRIV_PM, Privilege.PRIV_FDC));
        int groupB = AddGroup(NewGroup(Fresh(), Privilege.PRIV_FDC, Privilege.PRIV_OPERATE));
        int user1 = AddUser(Fresh());
        int user2 = AddUser(Fresh());
        mConfig.SetUserGroupMembership(user1, new List<int> { groupA });
        mConfig.SetUserGroupMembership(user2, new List<int> { groupA, groupB });

        var union = new List<Privilege> { Privilege.PRIV_OPERATE, Privilege.PRIV_PM, Privilege.PRIV_FDC };
        // user2 appears twice and -1 matches no user. PRIV_FDC is held by both groups but must
        // appear once in the three-element union.
        Assert.Equal(union, mConfig.GetUserPrivileges(new List<int> { user1, user2, user2, -1 }).OrderBy(p => p).ToList());
        Assert.Equal(union, mConfig.GetGroupPrivileges(new List<int> { groupB, groupA, groupB, -1 }).OrderBy(p => p).ToList());
    }

    /// <summary>
    /// A group's privileges are returned by distinguished name only for domain-type groups in the
    /// given domain.
    /// </summary>
    [Fact]
    public void DomainGroupPrivilegesNeedTheDistinguishedNameAndTheDomain()
    {
        var first = NewGroup(Fresh(), Privilege.PRIV_ALARM_ACK, Privilege.PRIV_LOT_HOLD);
        var second = NewGroup(Fresh(), Privilege.PRIV_LOT_HOLD, Privilege.PRIV_PM);
        var local = NewGroup(Fresh(), Privilege.PRIV_FDC);
        foreach (Group group in new[] { first, second, local })
        {
            // The local group also gets a domain and a distinguished name, but PRIV_FDC is missing
            // from the expected result, so only domain-type groups match.
            group.Name = group == local ? GroupName.USER_DEFINED_LOCAL : GroupName.USER_DEFINED_DOMAIN;
            group.FullyQualifiedDomainName = "corp.example.com";
            group.DistinguishedName = "CN=" + group.CustomName + ",DC=corp";
            AddGroup(group);
        }
        // The last name matches no stored group and must simply add nothing.
        var names = new List<string> { first.DistinguishedName, second.DistinguishedName, local.DistinguishedName, "CN=nobody,DC=corp" };

        Assert.Equal(new List<Privilege> { Privilege.PRIV_PM, Privilege.PRIV_ALARM_ACK, Privilege.PRIV_LOT_HOLD },
            mConfig.GetGroupPrivileges("corp.example.com", names).OrderBy(p => p).ToList());
        Assert.Empty(mConfig.GetGroupPrivileges("other.example.com", names));
    }

    /// <summary>
    /// With onlyCheckUserId the filter must equal a user id. Otherwise every filter word must
    /// appear, ignoring case, in an entry's address or comment.
    /// </summary>
    [Fact]
    public void EmailFilterMatchesTheExactUserIdOrEveryWordInAddressOrComment()
    {
        string ruid = Fresh();
        string word = Fresh();
        mConfig.AddEmailAddresses(new List<EmailRecipient>
        {
            Recipient(ruid, "john." + word + "@host.example", "Johnny"), Recipient(ruid + "x", "ann@host.example", "Ann " + word)
        });
        // Returns the UserId of each match, so the assertions compare which entries matched and in
        // what order.
        Func<string, bool, string[]> found = (filter, onlyCheckUserId) =>
            mConfig.GetEmailAddresses(filter, onlyCheckUserId).Select(r => r.UserId).ToArray();

        Assert.Equal(new[] { ruid }, found(ruid, true));
        // The uppercased word is part of the first address and of the second comment, so both
        // entries match regardless of case.
        Assert.Equal(new[] { ruid, ruid + "x" }, found(word.ToUpper(), false));
        // Both "JOHN" and the word must match, and only the first entry has both; the comma
        // separates words instead of being matched.
        Assert.Equal(new[] { ruid }, found("JOHN, " + word, false));
        // The second entry has "ann" and the word but not "nobody", so nothing matches.
        Assert.Empty(found("ann, nobody " + word, false));
        // In user-id mode the word equals no UserId, even though it appears in addresses and
        // comments.
        Assert.Empty(found(word, true));
    }

    /// <summary>
    /// Delete takes out one entry per recipient given, and only where the comment matches exactly.
    /// </summary>
    [Fact]
    public void DeleteRemovesOneExactlyMatchingEntryPerRecipient()
    {
        string ruid = Fresh();
        var entry = Recipient(ruid, "a@example.com", "A");
        mConfig.AddEmailAddresses(new List<EmailRecipient> { entry, entry, Recipient(ruid, "a@example.com", "B") });

        // "A" is removed once, leaving one of its two copies. The lowercase "a" matches neither
        // remaining comment, so the match is case-sensitive.
        mConfig.DeleteEmailAddresses(new List<EmailRecipient> { entry, Recipient(ruid, "a@example.com", "a") });

        Assert.Equal(new[] { "A", "B" }, mConfig.GetEmailAddresses(ruid, true).Select(r => r.UserDisplayName));
    }

    /// <summary>
    /// The password timestamp changes only when an update carries a different password; other
    /// updates leave it alone.
    /// </summary>
    [Fact]
    public void PasswordTimestampMovesOnlyWhenThePasswordChanges()
    {
        int id = AddUser(Fresh());
        LocalUser user = mConfig.GetLocalUser(id);
        user.FullName = "other";
        mConfig.UpdateUser(user);
        // Neither the add nor an update that changes only the full name sets a timestamp.
        Assert.Equal(DateTime.MinValue, mConfig.GetPasswordTimestamp(id));

        user.Password = "hash2";
        mConfig.UpdateUser(user);
        DateTime changed = mConfig.GetPasswordTimestamp(id);
        Assert.NotEqual(DateTime.MinValue, changed);
        // The short pause lets any new timestamp differ measurably from the first one.
        Thread.Sleep(20);
        user.Description = "other";
        mConfig.UpdateUser(user);
        Assert.Equal(changed, mConfig.GetPasswordTimestamp(id));

        user.Password = "hash3";
        mConfig.UpdateUser(user);
        Assert.True(mConfig.GetPasswordTimestamp(id) > changed);
    }

    /// <summary>
    /// The mode is stored as its lowercase name, and a name written directly into the store is read
    /// back as the matching mode.
    /// </summary>
    [Fact]
    public void AuthenticationModeIsStoredByItsNameAndReadBackFromIt()
    {
        const string path = "rem:/RES_CTLRSVC_SETTINGS/RES_AA/ATTR_AUTHENTICATION_MODE";
        var modes = new Dictionary<AuthenticationMode, string>
        {
            { AuthenticationMode.NETWORK, "network" }, { AuthenticationMode.LOCAL, "local" }, { AuthenticationMode.MIXED, "mixed" }
        };
        Ixvera.IFace.Persisti.IServerSession store = PersistConnector.Connect().RegisterClient("test");
        foreach (var mode in modes)
        {
            mConfig.SetAuthenticationMode(mode.Key);
            Assert.Equal(mode.Value, StoreValue(path));
            // Writes the name of a different mode straight into the store, chosen by stepping the
            // enum value with (value + 1) % 3, so the getter must translate a name it did not
            // write.
            Assert.True(store.SetStringAttributeByPathUnconverted(path, modes[(AuthenticationMode)(((int)mode.Key + 1) % 3)]));
            Assert.Equal((AuthenticationMode)(((int)mode.Key + 1) % 3), mConfig.GetAuthenticationMode());
        }
    }

    /// <summary>
    /// A domain saved without its optional fields reads them back as null.
    /// </summary>
    [Fact]
    public void DomainWithoutItsOptionalPartsReadsThemAsAbsent()
    {
        int key = mConfig.GetDomainsFromRem().Keys.DefaultIfEmpty(0).Max() + 1;
        mConfig.SaveDomainOnRem(key, NewDomain(Fresh()));

        Domain read = mConfig.GetDomainsFromRem()[key];
        // new object[7] is seven nulls, so every optional field, including Port and the
        // detected-host flag, must come back null.
        Assert.Equal(new object[7],
            new object[] { read.UserNameSuffix, read.HostName, read.Port, read.IsHostChosenFromDetectedList, read.LoginUserName, read.LoginPassword, read.SearchBase });
        mConfig.DeleteDomainsOnRem(new List<int> { key });
    }

    /// <summary>
    /// The next hotfolder id is one above the highest stored id, whatever gaps lie below it.
    /// </summary>
    [Fact]
    public void NextHotfolderIdIsOneAboveTheHighestStored()
    {
        int next;
        Hotfolders(out next);
        // Adding at next + 4 first leaves a gap of ids that stays unused.
        mConfig.AddHotfolder(next + 4, Fresh(), "wf", null);
        mConfig.AddHotfolder(next, Fresh(), "wf", null);
        int after;
        Hotfolders(out after);
        // The highest stored id is next + 4, so the next id is next + 5.
        Assert.Equal(next + 5, after);

        mConfig.DeleteHotfolder(next + 4);
        Hotfolders(out after);
        // With next + 4 deleted, the highest is next, so the next id falls back to next + 1.
        Assert.Equal(next + 1, after);
        mConfig.DeleteHotfolder(next);
    }
}
