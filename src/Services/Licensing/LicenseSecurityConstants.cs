/*
 * Holds compile-time licensing constants: product identity, trial rules, the license file name,
 * web endpoints, heartbeat timing and an RSA public key in XML form. The class is internal and
 * every member is const, so these values are fixed when the code is built, and changing any of
 * them requires recompiling.
 */
using System;

namespace AiVideoCutty.Services.Licensing;

/// <summary>
/// Centralized security constants for vendor-specific encryption.
/// Application: AI VideoCutty
/// </summary>
internal static class LicenseSecurityConstants
{
    // ── Vendor Identity ──────────────────────────────────────────────────────

    public const string ProductId = "AiVideoCutty";
    public const string ProductName = "AI VideoCutty";
    public const string Version = "1.0.0";
    public const string CompanyName = "CalbeRo";

    // ── Trial Configuration ──────────────────────────────────────────────────

    public const int TrialDays = 30;
    public const bool AllowTrial = true;
    public const int ExpirationWarningDays = 7;
    /// <summary>
    /// By convention, the leading dot makes this file hidden on Unix-like systems.
    /// </summary>
    public const string LicenseFileName = ".iavideocutty.lic";

    // ── Purchase URL ─────────────────────────────────────────────────────────

    public const string PurchaseUrl = "https://calbero.example/StripeAbo";
    public const string ContactUrl = "https://calbero.example/contact";
    public const string EncryptionSalt = "<ENCRYPTION_SALT>";

    /// <summary>
    /// Because this flag is const, any branch on it is settled when the code is compiled.
    /// </summary>
    public const bool UseServerAnchorV2 = true;
    /// <summary>
    /// The value is in minutes, so 5 means 300 seconds between heartbeats.
    /// </summary>
    public const int HeartbeatIntervalMinutes = 5;
    public const string LicenseApiBaseUrl = "https://calbero.example";

    // ── RSA Public Key ───────────────────────────────────────────────────────
    public const string PublicKey =
        "<RSAKeyValue><Modulus>zhZt4DSzDowBg+C55fgpqo7kpTolXlC8mPOZC0Guy" +
        "0sJeaegn5TXa+pWZtvcsoBoN3UrGr8dPx5tDOeaSTcQR1hT8EPQawhcwzwy2y/HibP" +
        "jBWxCBnZjwe8W72wvTOn74VNml1yn6soNAtezI177XJwbSz4oSeQjv/qRE5n5DH++b" +
        "2Hqx84fMe99Y0ec0+ucGbOMRIjIzeQAJY6yJrHV84wxZcOvlDtzdbH8VTegiFATygY" +
        "eFu09ZiMBU1meUh96fwqv8M3ou1iD7X3RCH0laSYvoaIranFGW0pljP57lyew9bwD3" +
        "l4RjHscnyXID5L3FeXiyCnFpYYMvPhleTzzHQ==</Modulus>" +
        "<Exponent>AQAB</Exponent></RSAKeyValue>";
}
