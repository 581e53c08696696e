namespace Reclaim.Ipc;

/// <summary>Framing or layout violation, or a payload that does not fit the declared frame.</summary>
public sealed class ProtocolException : Exception
{
    /// <summary>
    /// Signals malformed traffic, unlike ServiceException, which carries a typed ErrorCode from the
    /// service.
    /// </summary>
    public ProtocolException(string message) : base(message) { }
}

/// <summary>A service-side error carrying a typed <see cref="ErrorCode"/>.</summary>
public sealed class ServiceException : Exception
{
    public ServiceException(ErrorCode code, string message) : base(message)
    {
        Code = code;
    }

    public ErrorCode Code { get; }
}
