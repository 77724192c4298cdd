/*
 * Holds the module name "AA2" as a compile-time string constant.
 */
namespace Ixvera.Ctlrsvc.Aa2.src
{
    struct Defines
    {
        public const string ModuleName = "AA2";
    }
}
