using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using MobApp.Utilities;

namespace MobApp.Services;

public class AesEncryptionService : IEncryptionService
{
    private readonly object _gate = new();
    private byte[]? _key;
    private byte[]? _iv;
    private bool _ready;

    private const string SecureKeyName = "media_aes_key_v1";
    private const string SecureIvName = "media_aes_iv_v1";
    private static readonly byte[] LegacyKey = Encoding.UTF8.GetBytes("0123456789ABCDEF0123456789ABCDEF");
    private static readonly byte[] LegacyIv = Encoding.UTF8.GetBytes("ABCDEF0123456789");
    
    private string GetFilePath(string fileId)
    {
        return Path.Combine(FileSystem.AppDataDirectory, $"{fileId}.enc");
    }

    public bool FileExists(string fileId) => File.Exists(GetFilePath(fileId));

    public async Task SaveEncryptedFileAsync(Stream sourceStream, string fileId)
    {
        await EnsureDeviceKeysAsync().ConfigureAwait(false);
        var path = GetFilePath(fileId);

        // Streaming encryption avoids allocating one large byte[] before writing to disk.
        await using var session = new EncryptWriteSession(path, _key!, _iv!);
        var buffer = new byte[65536];
        int read;
        while ((read = await sourceStream.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
            await session.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);

        await session.CompleteAsync().ConfigureAwait(false);
    }

    public IEncryptWriteSession CreateEncryptWriteSession(string fileId)
    {
        EnsureDeviceKeys();
        return new EncryptWriteSession(GetFilePath(fileId), _key!, _iv!);
    }

    public async Task<byte[]> LoadAndDecryptFileAsync(string fileId)
    {
        var path = GetFilePath(fileId);
        if (!File.Exists(path))
            throw new FileNotFoundException("Encrypted file not found", path);

        await EnsureDeviceKeysAsync().ConfigureAwait(false);
        try
        {
            return await DecryptAllAsync(path, _key!, _iv!).ConfigureAwait(false);
        }
        catch (CryptographicException)
        {
            return await DecryptAllAsync(path, LegacyKey, LegacyIv).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decrypts the stored blob straight to disk (temp + atomic move), so media never needs one extra plaintext heap allocation.
    /// </summary>
    public async Task DecryptToFileAsync(string fileId, string destinationPath)
    {
        var path = GetFilePath(fileId);
        if (!File.Exists(path))
            throw new FileNotFoundException("Encrypted file not found", path);

        await EnsureDeviceKeysAsync().ConfigureAwait(false);
        var tempPath = destinationPath + ".tmp";

        try
        {
            try
            {
                await DecryptToPathAsync(path, tempPath, _key!, _iv!).ConfigureAwait(false);
            }
            catch (CryptographicException)
            {
                await DecryptToPathAsync(path, tempPath, LegacyKey, LegacyIv).ConfigureAwait(false);
            }

            File.Move(tempPath, destinationPath, true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    public async Task DeleteFileAsync(string fileId)
    {
        var path = GetFilePath(fileId);
        if (File.Exists(path))
        {
            await Task.Run(() => File.Delete(path)).ConfigureAwait(false);
        }
    }

    private void EnsureDeviceKeys()
    {
        if (_ready)
            return;

        if (MainThread.IsMainThread)
        {
            EnsureDeviceKeysAsync().GetAwaiter().GetResult();
            return;
        }

        MainThread.InvokeOnMainThreadAsync(EnsureDeviceKeysAsync).GetAwaiter().GetResult();
    }

    private async Task EnsureDeviceKeysAsync()
    {
        if (_ready)
            return;

        if (!MainThread.IsMainThread)
        {
            await MainThread.InvokeOnMainThreadAsync(EnsureDeviceKeysAsync).ConfigureAwait(false);
            return;
        }

        lock (_gate)
        {
            if (_ready)
                return;
        }

        var keyB64 = await SecureStorage.Default.GetAsync(SecureKeyName).ConfigureAwait(true);
        var ivB64 = await SecureStorage.Default.GetAsync(SecureIvName).ConfigureAwait(true);

        byte[] key;
        byte[] iv;
        if (string.IsNullOrWhiteSpace(keyB64) ||
            string.IsNullOrWhiteSpace(ivB64) ||
            !TryDecode(keyB64, 32, out key) ||
            !TryDecode(ivB64, 16, out iv))
        {
            key = new byte[32];
            iv = new byte[16];
            RandomNumberGenerator.Fill(key);
            RandomNumberGenerator.Fill(iv);
            await SecureStorage.Default.SetAsync(SecureKeyName, Convert.ToBase64String(key)).ConfigureAwait(true);
            await SecureStorage.Default.SetAsync(SecureIvName, Convert.ToBase64String(iv)).ConfigureAwait(true);
        }

        lock (_gate)
        {
            _key = key;
            _iv = iv;
            _ready = true;
        }
    }

    private static bool TryDecode(string b64, int expectedLength, out byte[] bytes)
    {
        bytes = null!;
        try
        {
            var parsed = Convert.FromBase64String(b64);
            if (parsed.Length != expectedLength)
                return false;
            bytes = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<byte[]> DecryptAllAsync(string filePath, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        await using var fileStream = File.OpenRead(filePath);
        await using var cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var memoryStream = new MemoryStream();
        await cryptoStream.CopyToAsync(memoryStream).ConfigureAwait(false);
        return memoryStream.ToArray();
    }

    private static async Task DecryptToPathAsync(string filePath, string tempPath, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        await using var fileStream = File.OpenRead(filePath);
        await using var cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(), CryptoStreamMode.Read);
        await using var outputStream = File.Create(tempPath);

        await cryptoStream.CopyToAsync(outputStream).ConfigureAwait(false);
    }

    /// <summary>نشست نوشتن رمزگذاری‌شده در فایل موقت و جابه‌جایی آن به مسیر نهایی پس از تکمیل.</summary>
    private sealed class EncryptWriteSession : IEncryptWriteSession, IAsyncDisposable
    {
        private readonly string _filePath;
        private readonly string _tempPath;
        private readonly Aes _aes;
        private readonly FileStream _fileStream;
        private readonly CryptoStream _cryptoStream;
        private bool _completed;
        private bool _disposed;

        public EncryptWriteSession(string filePath, byte[] key, byte[] iv)
        {
            _filePath = filePath;
            _tempPath = filePath + ".tmp";
            _aes = Aes.Create();
            _aes.Key = key;
            _aes.IV = iv;
            _fileStream = File.Create(_tempPath);
            _cryptoStream = new CryptoStream(_fileStream, _aes.CreateEncryptor(), CryptoStreamMode.Write);
        }

        public async Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed || _completed, this);
            await _cryptoStream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_completed)
                return;

            await _cryptoStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            await _cryptoStream.DisposeAsync().ConfigureAwait(false);
            await _fileStream.DisposeAsync().ConfigureAwait(false);
            _aes.Dispose();
            _completed = true;
            File.Move(_tempPath, _filePath, true);
        }

        public async ValueTask DisposeAsync()
        {
            if (_disposed)
                return;

            _disposed = true;

            if (!_completed)
            {
                try { await _cryptoStream.DisposeAsync().ConfigureAwait(false); } catch { }
                try { await _fileStream.DisposeAsync().ConfigureAwait(false); } catch { }
                try { _aes.Dispose(); } catch { }

                if (File.Exists(_tempPath))
                {
                    try { File.Delete(_tempPath); } catch { }
                }
            }
        }
    }
}
