// Stand-in for the host's settings items: the key and value pairs that the settings servers of
// the audit and accounting services read and write.
namespace Ixvera.IFace.Persisti
{
    public class SettingItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class PossibleValues
    {
    }
}
