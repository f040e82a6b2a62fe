namespace CrossScreen.Transport.Pairing;

/// <summary>
/// Abstraction over the persisted list of paired devices.
/// </summary>
public interface IPairedDeviceStore
{
    IReadOnlyList<PairedDevice> GetAll();
    PairedDevice? Find(string deviceId);
    /// <summary>
    /// Inserts the device, or replaces the one with the same id.
    /// </summary>
    void Upsert(PairedDevice device);
    bool Remove(string deviceId);
    /// <summary>
    /// Raised after the stored list changes.
    /// </summary>
    event Action? Changed;
}
