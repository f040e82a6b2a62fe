namespace CrossScreen.Transport;

/// <summary>The log that drops every message; the default when no log is given.</summary>
public sealed class NullTransportLog : ITransportLog
{
    public static readonly NullTransportLog Instance = new();

    private NullTransportLog()
    {
    }

    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception? exception = null) { }
}
