/*
 * Keeps paired devices keyed by device id behind one lock. Upsert and Remove change the map, hand
 * a fresh list of all entries to the optional Persist callback while still locked, and then raise
 * Changed outside the lock. Reads return a copied list or a single entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrossScreen.Transport.Pairing;

public sealed class InMemoryPairedDeviceStore : IPairedDeviceStore
{
    /// <summary>
    /// Ordinal keys: ids that differ only in case count as separate devices.
    /// </summary>
    private readonly Dictionary<string, PairedDevice> _devices = new(StringComparer.Ordinal);
    private readonly System.Threading.Lock _gate = new();

    public event Action? Changed;

    public IReadOnlyList<PairedDevice> GetAll() { using var scope = _gate.EnterScope(); return _devices.Values.ToList(); }
    public PairedDevice? Find(string deviceId) { using var scope = _gate.EnterScope(); return _devices.GetValueOrDefault(deviceId); }

    public void Upsert(PairedDevice device)
    {
        // The snapshot is taken and saved under the lock, so saves land in the order of the changes.
        // Changed handlers then run without holding it.
        using (var scope = _gate.EnterScope()) { _devices[device.DeviceId] = device; Persist?.Invoke(_devices.Values.ToList()); }
        Changed?.Invoke();
    }

    public bool Remove(string deviceId)
    {
        bool removed;
        // Removing an unknown id triggers no save and no Changed event, and returns false.
        using (var scope = _gate.EnterScope()) { removed = _devices.Remove(deviceId); if (removed) Persist?.Invoke(_devices.Values.ToList()); }
        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>
    /// Replaces all entries without calling Persist or raising Changed; if an id repeats, the last
    /// entry wins.
    /// </summary>
    internal void Load(IEnumerable<PairedDevice> devices)
    {
        using var scope = _gate.EnterScope();
        _devices.Clear();
        foreach (var d in devices) _devices[d.DeviceId] = d;
    }

    internal Action<List<PairedDevice>>? Persist { get; set; }
}
