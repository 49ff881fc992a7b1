namespace AiVideoCutty.Services.Security;

/// <summary>
/// Protects a secret (an API key) for storage on disk, and reads it back.
/// </summary>
public interface ISecretsProtector
{
    string Protect(string plainText);
    string Unprotect(string protectedText);
}
