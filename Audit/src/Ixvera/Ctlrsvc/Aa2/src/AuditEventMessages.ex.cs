using System.Resources;

namespace Ixvera.Ctlrsvc.Aa2.src
{
    internal class AuditEventMessagesEx : AuditEventMessages
    {
        // I think this method makes sense here:
        // - not in the generated class (as it gets overwritten by the tool)
        // - not in the base class AuditEventMessages
        // - not in a util class (doesn't feel right)
        internal static string GetString( string key )
        {
            // Looks the key up in the current Culture, so the text follows the loaded language;
            // returns null when the key has no resource.
            return ResourceManager.GetString( key, Culture );
        }
    }
}
