using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// AES-256-GCM with a key kept in one file, created on first use. The protected form is URL-safe
/// base64 of nonce, tag and ciphertext; <see cref="Unprotect"/> throws on anything this key did not
/// protect.
/// </summary>
public sealed class DatacenterSecretProtector
{
    private const int NonceSize = 12, TagSize = 16;
    private readonly byte[] _key;

    public DatacenterSecretProtector(string keyPath)
    {
        if (!File.Exists(keyPath))
        {
            var temp = keyPath + ".tmp";
            File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, keyPath, false);
        }
        _key = File.ReadAllBytes(keyPath);
        if (_key.Length != 32) throw new CryptographicException("The key file is not a 256-bit key.");
    }

    public string Protect(string plaintext)
    {
        var data = Encoding.UTF8.GetBytes(plaintext);
        var output = new byte[NonceSize + TagSize + data.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Base64Url.EncodeToString(output);
    }

    public string Unprotect(string protectedText)
    {
        var input = Base64Url.DecodeFromChars(protectedText);
        if (input.Length < NonceSize + TagSize) throw new CryptographicException("The protected value is too short.");
        var plaintext = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plaintext);
        return Encoding.UTF8.GetString(plaintext);
    }
}
