using System;
using ASCOM.Utilities;

/// <summary>
/// ASCOM registration helper shared by the driver classes. It lives in the global namespace, and
/// callers reach it as global::DllUtil.
/// </summary>
internal static class DllUtil
{
    /// <summary>
    /// Registers driverId with driverDesc under deviceType in the ASCOM profile, or unregisters
    /// it. The driver's type is not needed by the profile and is accepted for the callers' sake.
    /// </summary>
    public static void RegUnregASCOM(bool register, string deviceType, string driverId, string driverDesc, Type type)
    {
        var profile = new Profile();
        profile.DeviceType = deviceType;
        if (register)
        {
            profile.Register(driverId, driverDesc);
        }
        else
        {
            profile.Unregister(driverId);
        }
    }
}
