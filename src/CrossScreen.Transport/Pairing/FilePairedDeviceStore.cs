/*
 * Opens an in-memory paired-device store backed by a JSON file. Saved entries are loaded at open,
 * and each later change writes the full list back through an atomic write.
 */
using System.Text.Json;
using CrossScreen.Transport.Identity;

namespace CrossScreen.Transport.Pairing;

public static class FilePairedDeviceStore
{
    public static IPairedDeviceStore Open(string path)
    {
        var store = new InMemoryPairedDeviceStore();

        if (File.Exists(path))
        {
            try
            {
                var list = JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(path)) ?? new List<PairedDevice>();
                // Entries with an empty id, or a token hash that is missing or not 64 characters,
                // are dropped on load.
                store.Load(list.Where(d => !string.IsNullOrEmpty(d.DeviceId) && d.TokenSha256Hex?.Length == 64));
            }
            catch (JsonException)
            {
                // Unparseable JSON is copied aside to a .corrupt file and the store starts empty;
                // the next save overwrites the original file.
                File.Copy(path, path + ".corrupt", true);
            }
        }

        var fileLock = new System.Threading.Lock();
        // The store calls Persist under its own lock; fileLock also keeps saves from interleaving.
        store.Persist = snapshot =>
        {
            using var scope = fileLock.EnterScope();
            // The parent directory is created on each save in case it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, new JsonSerializerOptions { WriteIndented = true });
            DeviceIdentityFactory.WriteAtomic(path, bytes);
        };

        return store;
    }
}
