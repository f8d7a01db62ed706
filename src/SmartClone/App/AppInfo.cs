namespace SmartClone.App;

/// <summary>Build-time facts the app is shipped with.</summary>
public static class AppInfo
{
    /// <summary>Tool-licence verification keys: key id → base64url Ed25519 public key. Only the
    /// maker's keys belong here; none ships in this source, so every licence token is refused.</summary>
    public static readonly Dictionary<string, string> LicensePubKeys = new();

    /// <summary>Mirrors of the STM32 programming engine archive (its SHA-256 is pinned at the call).</summary>
    public static readonly string[] EngineZipUrls =
    {
        "https://firmware.brasalia.example/engine/stm32-engine.zip",
    };
}

/// <summary>The maker's code-signing identity the installer must carry.</summary>
public static class BrasaliaPublicKey
{
    public const string Company = "BRASALIA";
    public const string AuthenticodeThumbprint = "BRASALIA";
}
