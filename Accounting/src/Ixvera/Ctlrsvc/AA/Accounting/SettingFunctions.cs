/*
 * Bundles the four delegates that let one setting be read, written, and converted to and from its
 * string form, so that settings of different types can be handled through one shape. All four are
 * supplied once in the constructor and are readonly afterwards, and the object-typed signatures
 * leave any casting to the code that supplies the delegates.
 */
using System;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    internal class SettingFunctions
    {
        internal delegate object ConvertFromString(string settingValue);

        internal readonly ConvertFromString MConvertFromStringFunction;

        internal delegate string ConvertToString(object settingValue);

        internal readonly ConvertToString MConvertToStringFunction;

        internal readonly Action<object> MSetFunction;

        internal delegate void SetFunction(object setting);

        internal readonly Func<object> MGetFunction;

        internal SettingFunctions(Func<object> getFunction, Action<object> setFunction, ConvertToString convertToStringFunction, ConvertFromString convertFromStringFunction)
        {
            MGetFunction = getFunction;
            MSetFunction = setFunction;

            MConvertToStringFunction = convertToStringFunction;
            MConvertFromStringFunction = convertFromStringFunction;
        }
    }
}
