/*
 * Holds five settable string properties for one user, a user name, password and three hash fields,
 * with no logic or checks.
 */
namespace Ixvera.Ctlrsvc.AA.Config.Connector
{
    public class UserAttributes
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string HashSalt { get; set; }
        public string HashValue { get; set; }
        public string HashVersion { get; set; }
    }
}
