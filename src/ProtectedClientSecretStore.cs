using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CallRecorder;

internal sealed class ProtectedClientSecretStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Save and Load must use the same entropy bytes. Changing this string leaves existing files
    /// unreadable, so Load would return an empty bundle.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CallRecorder.ClientSecretStore.v1");

    /// <summary>
    /// Loads the persisted secret bundle. Any decode or decrypt failure returns an empty bundle.
    /// </summary>
    /// <param name="filePath">Path to the protected secret file.</param>
    public SecretBundle Load(string filePath)
    {
        // Every exception, from I/O, decryption or JSON, is mapped to Empty. Callers therefore
        // cannot tell a corrupt file from a missing one.
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return SecretBundle.Empty;
            }

            var protectedBytes = File.ReadAllBytes(filePath);
            // A zero-length file counts as holding no credentials and is never passed to
            // Unprotect.
            if (protectedBytes.Length == 0)
            {
                return SecretBundle.Empty;
            }

            // CurrentUser scope means only the Windows user who saved the file can decrypt it. Any
            // other account fails here and falls through to the catch, which returns an empty
            // bundle.
            var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // A JSON body of "null" deserializes to null and becomes Empty. Property names are
            // matched case-insensitively, so files written with the default casing by Save still
            // load.
            return JsonSerializer.Deserialize<SecretBundle?>(Encoding.UTF8.GetString(plainBytes), SerializerOptions) ?? SecretBundle.Empty;
        }
        catch
        {
            return SecretBundle.Empty;
        }
    }

    /// <summary>
    /// Encrypts and saves the provided secret bundle to the protected store.
    /// </summary>
    /// <param name="filePath">Destination path of the protected secret file.</param>
    /// <param name="secrets">Secret values to encrypt and persist.</param>
    public bool Save(string filePath, SecretBundle secrets)
    {
        // Failures are reported as false and never thrown.
        try
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(secrets);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
            if (File.Exists(filePath))
            {
                // Windows denies overwriting a hidden file in create mode, so an earlier save's mark
                // is cleared first.
                File.SetAttributes(filePath, File.GetAttributes(filePath) & ~FileAttributes.Hidden);
            }

            File.WriteAllBytes(filePath, protectedBytes);
            try
            {
                File.SetAttributes(filePath, FileAttributes.Hidden);
            }
            catch
            {
                // Ignore attribute failures; keeping the encrypted file is more important.
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Bundle of client secrets/tokens kept in the user-protected store. Any of the
    /// fields may be empty.
    /// </summary>
    /// <param name="MinioAccessKey">Decrypted Minio access key.</param>
    /// <param name="MinioSecretKey">Decrypted Minio secret key.</param>
    /// <param name="SupervisionApiKey">Decrypted supervision API key.</param>
    /// <param name="BootstrapDeviceToken">Decrypted bootstrap device token.</param>
    /// <param name="BootstrapEnrollmentCode">Decrypted one-time enrollment code.</param>
    internal readonly record struct SecretBundle(
        string MinioAccessKey,
        string MinioSecretKey,
        string SupervisionApiKey,
        string BootstrapDeviceToken,
        string BootstrapEnrollmentCode = "")
    {
        /// <summary>
        /// Empty bundle used when no protected secrets are available.
        /// </summary>
        public static readonly SecretBundle Empty = new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

        /// <summary>
        /// True when at least one secret is present.
        /// </summary>
        public bool HasAny =>
            !string.IsNullOrWhiteSpace(MinioAccessKey)
            || !string.IsNullOrWhiteSpace(MinioSecretKey)
            || !string.IsNullOrWhiteSpace(SupervisionApiKey)
            || !string.IsNullOrWhiteSpace(BootstrapDeviceToken)
            || !string.IsNullOrWhiteSpace(BootstrapEnrollmentCode);
    }
}
