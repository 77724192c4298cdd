// Stand-in for the controller's AA interface (Ixvera.IFace.Aai): the users, groups, e-mail
// recipients, domains and results that the AA configuration part reads and writes.
using System.Collections.Generic;
using Ixvera.IFace.Userlogin;

namespace Ixvera.IFace.Aai
{
    public enum AuthenticationMode
    {
        NETWORK,
        LOCAL,
        MIXED
    }

    /// <summary>
    /// The name type of a local user; USER_DEFINED users carry a custom name.
    /// </summary>
    public enum UserName
    {
        ADMINISTRATOR,
        ALL_USER,
        DSA,
        NET_MONITOR,
        NETWORK,
        OPTICS_SYSTEMNAME,
        POSTSCRIPT,
        REMOTE,
        WEBSERVER,
        USER_DEFINED
    }

    /// <summary>
    /// The type of a group; the two user-defined types carry a custom name.
    /// </summary>
    public enum GroupName
    {
        ADMINISTRATORS,
        BACKUPOPERATORS,
        DIEELGON,
        EXTERNALACCOUNTING,
        OPERATORGROUP,
        OPTICIANS,
        POWERUSERS,
        SUPERUSERS,
        USERS,
        USER_DEFINED_LOCAL,
        USER_DEFINED_DOMAIN
    }

    public enum EditUserResult
    {
        OK,
        DUPLICATE_USER_NAME,
        USER_DOES_NOT_EXIST
    }

    public enum EditGroupResult
    {
        OK,
        DUPLICATE_GROUP_NAME,
        GROUP_DOES_NOT_EXIST
    }

    public enum EditGroupMembershipResult
    {
        OK,
        USER_DOES_NOT_EXIST,
        GROUP_DOES_NOT_EXIST
    }

    public enum DomainAuthenticationStrategy
    {
        SIMPLE,
        KERBEROS,
        DELEGATION
    }

    /// <summary>
    /// The outcome of reading or writing a CSV file.
    /// </summary>
    public enum Result
    {
        Success,
        Error_UnterminatedQuote,
        Error_ErrorReadingFile,
        Error_ErrorWritingFile
    }

    /// <summary>
    /// One entry of the e-mail address book.
    /// </summary>
    public class EmailRecipient
    {
        public string UserId { get; set; }

        public string EmailAdddress { get; set; }

        public string UserDisplayName { get; set; }

        public override string ToString()
        {
            return UserId + " " + UserDisplayName + " <" + EmailAdddress + ">";
        }
    }

    /// <summary>
    /// A local user. Id is absent for a user still to be added.
    /// </summary>
    public class LocalUser
    {
        public int? Id { get; set; }

        public bool HasId
        {
            get { return Id.HasValue; }
        }

        public UserName Name { get; set; }

        public string CustomName { get; set; }

        public bool HasCustomName
        {
            get { return CustomName != null; }
        }

        public string Password { get; set; }

        public string FullName { get; set; }

        public string Description { get; set; }

        public string EmailAddress { get; set; }

        public bool Enabled { get; set; }

        public bool UseOtp { get; set; }

        public bool NetworkEnabled { get; set; }

        public string SamId { get; set; }
    }

    /// <summary>
    /// A group with its privileges. Id is absent for a group still to be added; domain groups
    /// also carry their domain and distinguished name.
    /// </summary>
    public class Group
    {
        public int? Id { get; set; }

        public bool HasId
        {
            get { return Id.HasValue; }
        }

        public GroupName Name { get; set; }

        public string CustomName { get; set; }

        public bool HasCustomName
        {
            get { return CustomName != null; }
        }

        public string Description { get; set; }

        public string FullyQualifiedDomainName { get; set; }

        public string DistinguishedName { get; set; }

        public List<Privilege> Privileges { get; set; }
    }

    /// <summary>
    /// A network domain the controller authenticates against. The optional parts are absent
    /// (null) until set, and their Has… properties say whether they are set.
    /// </summary>
    public class Domain
    {
        public string DomainName { get; set; }

        public string Description { get; set; }

        public string FullyQualifiedDomainName { get; set; }

        public string UserNameSuffix { get; set; }

        public bool HasUserNameSuffix
        {
            get { return UserNameSuffix != null; }
        }

        public string HostName { get; set; }

        public bool HasHostName
        {
            get { return HostName != null; }
        }

        public int? Port { get; set; }

        public bool HasPort
        {
            get { return Port.HasValue; }
        }

        public bool? IsHostChosenFromDetectedList { get; set; }

        public bool HasIsHostChosenFromDetectedList
        {
            get { return IsHostChosenFromDetectedList.HasValue; }
        }

        public DomainAuthenticationStrategy AuthenticationStrategy { get; set; }

        public string LoginUserName { get; set; }

        public bool HasLoginUserName
        {
            get { return LoginUserName != null; }
        }

        public string LoginPassword { get; set; }

        public bool HasLoginPassword
        {
            get { return LoginPassword != null; }
        }

        public string SearchBase { get; set; }

        public bool HasSearchBase
        {
            get { return SearchBase != null; }
        }

        public bool EnableForOperatorLogin { get; set; }

        public string OperatorLoginSearchFilter { get; set; }

        public string DisplayNameAttribute { get; set; }

        public string MemberOfAttribute { get; set; }

        public string GroupsSearchFilter { get; set; }

        public string GroupNameAttribute { get; set; }

        public string GroupDescriptionAttribute { get; set; }

        public string GroupDistinguishedNameAttribute { get; set; }

        public bool EnableForScanToEmail { get; set; }

        public string EmailAddressAttribute { get; set; }

        public string ScanToEmailSearchFilter { get; set; }

        public int MaxNofEntries { get; set; }

        public int Timeout { get; set; }

        public string NfcCardIdSearchFilter { get; set; }
    }
}
