/*
 * Encrypts each string secret with Windows DPAPI in the current-user scope and stores it as its
 * own .bin file in a secrets folder under the user's local application data. The key becomes the
 * file name after it is reduced to lowercase letters, digits and underscores. Saving a blank value
 * deletes the file, and loading returns null when the file is missing or cannot be read or
 * decrypted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace FenroDex.Services
{
    /// <summary>
    /// Stores application secrets (such as the PiShock API key and Twitch tokens)
    /// in protected, per-user files so they never live in settings.json as plaintext.
    /// The files are encrypted with Windows DPAPI for the current user.
    /// </summary>
    public sealed class SecureSecretsService
    {
        private static string SecretsFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenroDex",
            "secrets");

        /// <summary>
        /// For example, the key "Api Key!" maps to "api_key_.bin"; keys that differ only in case or
        /// punctuation map to the same file.
        /// </summary>
        private static string GetSecretPath(string key) => Path.Combine(SecretsFolder, $"{SanitizeKey(key)}.bin");

        public async Task SaveSecretAsync(string key, string value)
        {
            var path = GetSecretPath(key);

            // A null, empty or whitespace value removes the stored secret instead of encrypting
            // it.
            if (string.IsNullOrWhiteSpace(value))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }

            Directory.CreateDirectory(SecretsFolder);
            // No extra entropy is used, so any process running as the same Windows user can
            // decrypt the file.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(path, data).ConfigureAwait(false);
        }

        public async Task<string?> LoadSecretAsync(string key)
        {
            var path = GetSecretPath(key);

            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var data = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                var plain = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SanitizeKey(string? key)
        {
            // A null or blank key falls back to the file name "secret.bin".
            if (string.IsNullOrWhiteSpace(key))
                return "secret";

            var sb = new StringBuilder(key.Length);
            foreach (var ch in key)
            {
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }

            return sb.ToString().ToLowerInvariant();
        }
    }
}
