/*
 * Stores media as AES-encrypted .enc files in the app data directory and decrypts them back into
 * memory or into a file. The key and a device IV come from SecureStorage; EnsureDeviceKeysAsync
 * creates and saves them on first use, and each encrypt and decrypt path ensures they exist before
 * touching _key. Writes go through EncryptWriteSession, which puts a header and a random per-file
 * IV before the ciphertext in a .tmp file and moves it into place on completion. Reads detect that
 * header in ReadFileIv, and if the device key throws CryptographicException they retry once with
 * the legacy pair.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using MobApp.Utilities;

namespace MobApp.Services;

public class AesEncryptionService : IEncryptionService
{
    /// <summary>
    /// Serializes first-time key setup; it is only taken inside EnsureDeviceKeysAsync after that
    /// method has moved to the main thread.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// 32-byte key and 16-byte device IV, null until EnsureDeviceKeysAsync fills them, which is why
    /// callers dereference _key! only after ensuring setup.
    /// </summary>
    private byte[]? _key;
    private byte[]? _iv;
    /// <summary>
    /// Set only after both arrays are assigned, so the early returns in the key methods skip
    /// SecureStorage once setup has finished.
    /// </summary>
    private bool _ready;

    private const string SecureKeyName = "media_aes_key_v1";
    private const string SecureIvName = "media_aes_iv_v1";
    /// <summary>
    /// Fallback pair used only when decrypting with the device key throws CryptographicException.
    /// </summary>
    private static readonly byte[] LegacyKey = Encoding.UTF8.GetBytes("0123456789ABCDEF0123456789ABCDEF");
    private static readonly byte[] LegacyIv = Encoding.UTF8.GetBytes("ABCDEF0123456789");
    // Files written since the IV became per file start with this header and their own IV; older
    // files start with the ciphertext and use the device IV.
    private static readonly byte[] FileHeader = "MAESIV01"u8.ToArray();
    
    /// <summary>
    /// The id is used unchanged, so "a1" maps to "a1.enc" in AppDataDirectory.
    /// </summary>
    private string GetFilePath(string fileId)
    {
        return Path.Combine(FileSystem.AppDataDirectory, $"{fileId}.enc");
    }

    public bool FileExists(string fileId) => File.Exists(GetFilePath(fileId));

    /// <summary>
    /// Copies the source in 64 KiB chunks; if reading or writing throws before CompleteAsync,
    /// disposing the session deletes its temp file and leaves any existing .enc untouched.
    /// </summary>
    public async Task SaveEncryptedFileAsync(Stream sourceStream, string fileId)
    {
        await EnsureDeviceKeysAsync().ConfigureAwait(false);
        var path = GetFilePath(fileId);

        // Streaming encryption avoids allocating one large byte[] before writing to disk.
        await using var session = new EncryptWriteSession(path, _key!);
        var buffer = new byte[65536];
        int read;
        while ((read = await sourceStream.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
            await session.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);

        await session.CompleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Callers writing through the returned session must call CompleteAsync for the .enc to appear,
    /// since disposal alone discards the temp file.
    /// </summary>
    public IEncryptWriteSession CreateEncryptWriteSession(string fileId)
    {
        EnsureDeviceKeys();
        return new EncryptWriteSession(GetFilePath(fileId), _key!);
    }

    public async Task<byte[]> LoadAndDecryptFileAsync(string fileId)
    {
        var path = GetFilePath(fileId);
        if (!File.Exists(path))
            throw new FileNotFoundException("Encrypted file not found", path);

        await EnsureDeviceKeysAsync().ConfigureAwait(false);
        // A wrong key usually surfaces as a padding CryptographicException; the whole file is then
        // reread with the legacy pair, and a second failure propagates.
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
        // The legacy retry recreates this temp from scratch, so a partial first attempt leaves no
        // bytes behind.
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

            // Overwrites any existing destination; after a successful move the temp no longer
            // exists, so the finally block only cleans up after a failure.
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
            // A missing file is a no-op; the delete itself runs on the thread pool.
            await Task.Run(() => File.Delete(path)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Blocking form for CreateEncryptWriteSession: on the main thread it waits on the async setup
    /// directly, elsewhere it runs the setup on the main thread and waits for it.
    /// </summary>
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

        // Setup always runs on the main thread; a call from another thread reenters this method
        // there and returns once it finishes.
        if (!MainThread.IsMainThread)
        {
            await MainThread.InvokeOnMainThreadAsync(EnsureDeviceKeysAsync).ConfigureAwait(false);
            return;
        }

        // One caller at a time, so two first calls cannot each store their own key.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked under the gate because a waiter can enter after another caller has already
            // finished setup.
            if (_ready)
                return;

            // Not resumed on the main thread, which EnsureDeviceKeys may be blocking.
            var keyB64 = await SecureStorage.Default.GetAsync(SecureKeyName).ConfigureAwait(false);
            var ivB64 = await SecureStorage.Default.GetAsync(SecureIvName).ConfigureAwait(false);

            byte[] key;
            byte[] iv;
            // A missing value, bad Base64 or a wrong length (32 for the key, 16 for the IV)
            // regenerates both together and saves them, replacing whatever was stored.
            if (string.IsNullOrWhiteSpace(keyB64) ||
                string.IsNullOrWhiteSpace(ivB64) ||
                !TryDecode(keyB64, 32, out key) ||
                !TryDecode(ivB64, 16, out iv))
            {
                key = new byte[32];
                iv = new byte[16];
                RandomNumberGenerator.Fill(key);
                RandomNumberGenerator.Fill(iv);
                await SecureStorage.Default.SetAsync(SecureKeyName, Convert.ToBase64String(key)).ConfigureAwait(false);
                await SecureStorage.Default.SetAsync(SecureIvName, Convert.ToBase64String(iv)).ConfigureAwait(false);
            }

            _key = key;
            _iv = iv;
            _ready = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns false on malformed Base64 or a decoded length other than expectedLength, leaving
    /// bytes null.
    /// </summary>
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

    /// <summary>
    /// The IV is read before wrapping the stream, so the CryptoStream starts at the first
    /// ciphertext byte; the entire plaintext is buffered in memory.
    /// </summary>
    private static async Task<byte[]> DecryptAllAsync(string filePath, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;

        await using var fileStream = File.OpenRead(filePath);
        aes.IV = ReadFileIv(fileStream, iv);
        await using var cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var memoryStream = new MemoryStream();
        await cryptoStream.CopyToAsync(memoryStream).ConfigureAwait(false);
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Same IV detection as DecryptAllAsync, but the plaintext goes into tempPath, which
    /// File.Create truncates if it already exists.
    /// </summary>
    private static async Task DecryptToPathAsync(string filePath, string tempPath, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;

        await using var fileStream = File.OpenRead(filePath);
        aes.IV = ReadFileIv(fileStream, iv);
        await using var cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(), CryptoStreamMode.Read);
        await using var outputStream = File.Create(tempPath);

        await cryptoStream.CopyToAsync(outputStream).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads header length plus 16 bytes (8 + 16 = 24 with the current header). If all 24 arrive
    /// and the first 8 match FileHeader, bytes 8 to 23 are the file's IV and the stream stays after
    /// them; otherwise, including files shorter than 24 bytes, it rewinds to 0 and returns
    /// deviceIv. A headered file therefore keeps its own IV even during the legacy-key retry.
    /// </summary>
    private static byte[] ReadFileIv(FileStream fileStream, byte[] deviceIv)
    {
        var head = new byte[FileHeader.Length + 16];
        if (fileStream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length &&
            head.AsSpan(0, FileHeader.Length).SequenceEqual(FileHeader))
            return head[FileHeader.Length..];

        fileStream.Position = 0;
        return deviceIv;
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

        /// <summary>
        /// The temp file is created at once and receives header then IV, so everything after those
        /// 24 bytes is ciphertext.
        /// </summary>
        public EncryptWriteSession(string filePath, byte[] key)
        {
            _filePath = filePath;
            _tempPath = filePath + ".tmp";
            // Aes.Create gives each file its own random IV, written after the header.
            _aes = Aes.Create();
            _aes.Key = key;
            _fileStream = File.Create(_tempPath);
            _fileStream.Write(FileHeader);
            _fileStream.Write(_aes.IV);
            _cryptoStream = new CryptoStream(_fileStream, _aes.CreateEncryptor(), CryptoStreamMode.Write);
        }

        public async Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Writes are rejected once the session is completed or disposed.
            ObjectDisposedException.ThrowIf(_disposed || _completed, this);
            await _cryptoStream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_completed)
                return;

            // Disposing the CryptoStream writes the final padded block, so the ciphertext is only
            // whole after this step; the move comes last so an earlier failure leaves the previous
            // .enc in place.
            await _cryptoStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            await _cryptoStream.DisposeAsync().ConfigureAwait(false);
            await _fileStream.DisposeAsync().ConfigureAwait(false);
            _aes.Dispose();
            _completed = true;
            File.Move(_tempPath, _filePath, true);
        }

        /// <summary>
        /// After CompleteAsync there is nothing left to release; otherwise the streams are disposed
        /// ignoring errors and the partial temp file is removed.
        /// </summary>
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
