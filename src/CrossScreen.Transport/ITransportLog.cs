namespace CrossScreen.Transport;

/// <summary>
/// Minimal logger callback for transport components.
/// </summary>
public interface ITransportLog
{
    void Info(string message);
    void Warn(string message);
    /// <summary>
    /// The exception is optional and may be null.
    /// </summary>
    void Error(string message, Exception? exception = null);
}
