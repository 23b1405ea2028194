// The stand-ins' settings: where they keep their data, which device this is, which Facebook user signs in and
// whether the machine is online. Each is read from an environment variable; tests set the fields directly.
using System;

public static class StandInSettings
{
    // the file PlayerPrefs keeps its values in
    public static string PlayerPrefsFile = Read("GAME_PLAYERPREFS_FILE", "playerprefs.json");
    // the Android id the device stand-in answers
    public static string DeviceId = Read("GAME_DEVICE_ID", "device-1");
    // the file the server (PlayFab) and Facebook stand-ins keep their accounts, data and friends in
    public static string ServicesFile = Read("GAME_SERVICES_FILE", "services.json");
    // the Facebook user id the Facebook stand-in logs in as
    public static string FacebookUser = Read("GAME_FB_USER", "fb-user-1");
    // Application.internetReachability: reachable unless this is off
    public static bool Online = Read("GAME_ONLINE", "1") != "0";

    static string Read(string name, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }
}
