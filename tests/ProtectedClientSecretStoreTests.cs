/*
 * Checks that the store round-trips every bundle field through an encrypted file and never throws
 * on bad input. Save must report false, and Load must return the empty bundle, for paths or files
 * it cannot use. Each test gets its own temporary directory, which Dispose deletes.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using SecretBundle = CallRecorder.ProtectedClientSecretStore.SecretBundle;

namespace CallRecorder.Tests;

// One class, so the tests run one after another while Mono makes the user's key on first use.
public sealed class ProtectedClientSecretStoreTests : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per test instance keeps tests from seeing each other's files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly ProtectedClientSecretStore store = new();

    public void Dispose()
    {
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SaveThenLoadReturnsEveryField()
    {
        // The "sub" folder does not exist yet, so Save must create missing directories.
        var path = Path.Combine(dir, "sub", "secrets.bin");
        var bundle = new SecretBundle("access-key", "secret-key", "api-key", "device-token", "enrollment-code");

        Assert.True(store.Save(path, bundle));
        // A plaintext field found in the raw file bytes would mean the data was written
        // unprotected.
        Assert.DoesNotContain("secret-key", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal(bundle, store.Load(path));
    }

    [Fact]
    public void HasAnyNeedsOneNonBlankField()
    {
        Assert.False(SecretBundle.Empty.HasAny);
        Assert.False(new SecretBundle(" ", "\t", "", " ", "").HasAny);
        Assert.True(new SecretBundle("", "", "", "", "code").HasAny);
    }

    [Theory]
    [InlineData(" ", null)]
    [InlineData("missing.bin", null)]
    [InlineData("empty.bin", new byte[0])]
    [InlineData("corrupt.bin", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })]
    public void LoadReturnsEmptyWithoutAReadableBundle(string name, byte[] content)
    {
        // A whitespace name is passed unchanged, so Load gets an unusable path instead of a file
        // inside the temporary folder.
        var path = string.IsNullOrWhiteSpace(name) ? name : Path.Combine(dir, name);
        if (content != null)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, content);
        }

        // Whitespace, missing, empty and undecryptable inputs all load as the empty bundle.
        Assert.Equal(SecretBundle.Empty, store.Load(path));
    }

    [Fact]
    public void SaveReturnsFalseWhenItCannotWrite()
    {
        Assert.False(store.Save(" ", SecretBundle.Empty));

        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "file");
        File.WriteAllText(file, "");
        // A path beneath an existing regular file cannot be created, so the write must fail.
        Assert.False(store.Save(Path.Combine(file, "secrets.bin"), SecretBundle.Empty));
    }

    [Theory]
    [InlineData("null", "")]
    [InlineData("{\"minioAccessKey\":\"camel\"}", "camel")]
    public void LoadReadsAProtectedJsonBody(string json, string accessKey)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "body.bin");
        var entropy = Encoding.UTF8.GetBytes("CallRecorder.ClientSecretStore.v1");
        // Load is expected to decrypt data protected with this entropy under the current-user
        // scope.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), entropy, DataProtectionScope.CurrentUser));

        // A JSON null body loads as empty fields, and a camelCase key still fills MinioAccessKey.
        Assert.Equal(accessKey, store.Load(path).MinioAccessKey);
    }
}
