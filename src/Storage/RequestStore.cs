/*
 * Keeps every request in one JSON file and rereads and rewrites the whole list on each call. Every
 * public method runs through UseFileAsync, which holds a one-slot semaphore, loads the list,
 * passes it to a delegate, and writes it back only when the delegate reports a change. Because the
 * store is registered as a singleton, that semaphore serialises all file access within this
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.Request.Storage;

/// <summary>
/// Keeps all requests in one JSON file under the server's data path.
/// </summary>
public sealed class RequestStore
{
    private readonly string _path;
    /// <summary>
    /// One slot, so only one read-modify-write touches the file at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public RequestStore(IApplicationPaths applicationPaths)
    {
        _path = Path.Combine(applicationPaths.DataPath, "media-requests.json");
    }

    /// <summary>
    /// The list is freshly deserialised on each call, so editing it changes nothing on disk.
    /// </summary>
    public Task<IReadOnlyList<MediaRequest>> GetAllAsync(CancellationToken cancellationToken)
        => UseFileAsync(list => (false, (IReadOnlyList<MediaRequest>)list), cancellationToken);

    public Task<MediaRequest?> GetByIdAsync(Guid id, CancellationToken cancellationToken)
        => UseFileAsync(list => (false, list.Find(item => item.Id == id)), cancellationToken);

    public Task<MediaRequest> AddAsync(MediaRequest request, CancellationToken cancellationToken)
        => UseFileAsync(list => { list.Add(request); return (true, request); }, cancellationToken);

    public Task<bool> UpdateAsync(MediaRequest request, CancellationToken cancellationToken)
        => UseFileAsync(
            list =>
            {
                var index = list.FindIndex(item => item.Id == request.Id);
                if (index >= 0)
                {
                    list[index] = request;
                }

                // A change is reported only when the id was found, so an unknown id returns false
                // and skips the write.
                return (index >= 0, index >= 0);
            },
            cancellationToken);

    public Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken)
        => UseFileAsync(list => { var removed = list.RemoveAll(item => item.Id == id) > 0; return (removed, removed); }, cancellationToken);

    /// <summary>
    /// Reads the file under the lock, runs <paramref name="work"/> on the list, and writes the list
    /// back when the work says it changed it.
    /// </summary>
    private async Task<T> UseFileAsync<T>(Func<List<MediaRequest>, (bool Changed, T Result)> work, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing file, or one holding JSON null, reads as an empty list.
            var list = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<MediaRequest>>(await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false)) ?? []
                : [];
            var (changed, result) = work(list);
            if (changed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The caller's token is not passed here, so once the list has changed, cancelling
                // the caller does not stop the write.
                await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(list), CancellationToken.None).ConfigureAwait(false);
            }

            return result;
        }
        finally
        {
            // Released in finally, so a parse error or a throwing delegate cannot leave the lock
            // held; a cancelled wait throws before the try and takes no slot.
            _lock.Release();
        }
    }
}
