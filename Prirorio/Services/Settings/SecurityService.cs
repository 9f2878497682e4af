/*
 * Stores and checks the settings unlock password under one configuration key. A new password is
 * saved as a salted PBKDF2-SHA256 hash. Validation derives a hash again from the stored salt and
 * compares the bytes. A stored value without the prefix is compared as plain text and, when it
 * matches, is saved again hashed.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Prirorio.Services.Settings;

public class SecurityService
{
    // The password is kept as a salted PBKDF2 hash: the prefix, then the salt and hash in base64.
    private const string HashPrefix = "PBKDF2-SHA256:";
    /// <summary>
    /// 16 bytes of salt plus 32 of hash make 48 bytes, which is 64 base64 characters after the
    /// prefix.
    /// </summary>
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100000;

    private readonly ConfigurationService _configurationService;

    public SecurityService(ConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    public void UpdateSettingsUlockPassword(string newPassword)
    {
        using IConfigurationWriter writer = _configurationService.Edit();
        // An empty password is stored as it is and clears the lock.
        writer.SetValue("SettingsUnlockPassword", string.IsNullOrEmpty(newPassword) ? newPassword : HashPassword(newPassword));
    }

    private static string HashPassword(string password)
    {
        // This constructor draws a random salt, so hashing the same password twice gives different
        // strings.
        using var kdf = new Rfc2898DeriveBytes(password, SaltSize, Iterations, HashAlgorithmName.SHA256);
        return HashPrefix + Convert.ToBase64String(kdf.Salt.Concat(kdf.GetBytes(HashSize)).ToArray());
    }

    public bool SettingsUnlockPasswordSet()
    {
        string current = _configurationService.GetValue<string>("SettingsUnlockPassword");
        // An empty string counts as no password, the same value UpdateSettingsUlockPassword stores
        // to clear the lock.
        return !string.IsNullOrEmpty(current);
    }

    public bool ValidateSettingsUnlockPassword(string password)
    {
        string current = _configurationService.GetValue<string>("SettingsUnlockPassword");
        if (current == null || !current.StartsWith(HashPrefix, StringComparison.Ordinal))
        {
            // No password, or one saved in plain text before passwords were hashed: a match
            // stores it hashed.
            if (!string.IsNullOrEmpty(current) && current == password)
                UpdateSettingsUlockPassword(password);
            // When nothing is stored, only a null password matches; an empty stored value matches
            // only an empty one.
            return current == password;
        }

        // An empty password is never stored hashed, so a missing one cannot match.
        byte[] stored = Convert.FromBase64String(current.Substring(HashPrefix.Length));
        // The first SaltSize bytes are the salt and the rest are the hash. A null password is
        // tried as empty.
        using var kdf = new Rfc2898DeriveBytes(password ?? string.Empty, stored.Take(SaltSize).ToArray(), Iterations, HashAlgorithmName.SHA256);
        // The derived length follows the stored data: 48 - 16 = 32 bytes for hashes made here.
        return kdf.GetBytes(stored.Length - SaltSize).SequenceEqual(stored.Skip(SaltSize));
    }
}
