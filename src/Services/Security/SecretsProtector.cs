/*
 * Encrypts and decrypts short secrets with one per-user 256-bit key, created on first use and then
 * read back from the application data folder. Each Protect draws a fresh 12-byte nonce, so the
 * same text encrypts differently every time. Unprotect verifies the 16-byte tag before returning
 * anything.
 */
using System.Security.Cryptography;
using System.Text;

namespace AiVideoCutty.Services.Security;

/// <summary>
/// AES-GCM with a random key kept beside the config, readable by the user alone. Output is
/// base64 of nonce, tag and cipher text.
/// </summary>
public sealed class SecretsProtector : ISecretsProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Lazy loads or creates the key once, on the first Protect or Unprotect, and reuses it
    /// afterwards.
    /// </summary>
    private readonly Lazy<byte[]> _key = new(LoadOrCreateKey);

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IaVideoCutty", "secrets.key");

    public string Protect(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        // Example: a 5-byte UTF-8 text gives 12 + 16 + 5 = 33 bytes, which is 44 base64
        // characters.
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    public string Unprotect(string protectedText)
    {
        var input = Convert.FromBase64String(protectedText);
        // Below 28 bytes there is no room for nonce and tag. A wrong key or altered data makes
        // Decrypt throw a CryptographicException instead of returning text.
        if (input.Length < NonceSize + TagSize)
            throw new CryptographicException("Protected value is too short.");
        var plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize),
            input.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] LoadOrCreateKey()
    {
        if (File.Exists(KeyPath))
            return File.ReadAllBytes(KeyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyPath, key);
        // On non-Windows systems the new key file is limited to owner read and write; an existing
        // key file is read as it is.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
