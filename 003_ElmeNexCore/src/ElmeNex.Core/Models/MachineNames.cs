namespace ElmeNex.Core.Models;

/// <summary>Machine names of device classes, as the policy file and the ledgers write them.</summary>
public static class DeviceClassNames
{
    public static string Of(DeviceClass value) => value switch
    {
        DeviceClass.Flash => "flash",
        DeviceClass.ExternalHdd => "external_hdd",
        DeviceClass.Token => "token",
        DeviceClass.Other => "other",
        _ => "unknown",
    };
}

/// <summary>Machine names of actions, as the policy file writes them.</summary>
public static class ActionNames
{
    public static string Of(DeviceAction value) => value switch
    {
        DeviceAction.Allow => "allow",
        DeviceAction.ReadOnly => "readonly",
        _ => "block",
    };
}
