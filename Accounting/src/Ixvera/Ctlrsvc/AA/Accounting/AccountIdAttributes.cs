/*
 * Holds four string attributes of an account record: a record type, an id, a name and a comment.
 * The constructor sets each to an empty string, so none starts as null.
 */
namespace Ixvera.Ctlrsvc.AA.Accounting
{
    public class AccountIdAttributes
    {
        public AccountIdAttributes()
        {
            RecordType = string.Empty;
            AccountId = string.Empty;
            AccountName = string.Empty;
            Comment = string.Empty;
        }

        public string RecordType { get; set; }
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public string Comment { get; set; }
    }
}
