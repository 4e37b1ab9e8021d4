/*
 * Declares encrypted storage keyed by a file id. Content is written encrypted from a whole stream
 * or in chunks through a write session. It is read back decrypted into memory or to a file, and
 * can be checked for or deleted.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>
/// The session is IAsyncDisposable, so callers release it with await using after the chunked
/// writes.
/// </summary>
public interface IEncryptWriteSession : IAsyncDisposable
{
    Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default);

    Task CompleteAsync(CancellationToken cancellationToken = default);
}

public interface IEncryptionService
{
    Task SaveEncryptedFileAsync(Stream sourceStream, string fileId);

    IEncryptWriteSession CreateEncryptWriteSession(string fileId);

    Task<byte[]> LoadAndDecryptFileAsync(string fileId);

    Task DecryptToFileAsync(string fileId, string destinationPath);

    bool FileExists(string fileId);

    Task DeleteFileAsync(string fileId);
}
