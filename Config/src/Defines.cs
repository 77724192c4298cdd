/// <summary>
/// DPS Configuration Defines
/// </summary>
internal struct Defines
{
    /// <summary>
    /// The module name used for this configuration component.
    /// </summary>
    public const string ModuleName = "AA2";
}

/// <summary>
/// License binding types
/// </summary>
public enum aaLicenseBindingType
{
    /// <summary>
    /// The numeric values are explicit and start at 1, so zero is not a defined binding type.
    /// </summary>
    SerialNumber = 1,
    None = 2,
    HardwareHash = 3
}
