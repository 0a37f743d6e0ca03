namespace ALLELIN.Core.Update;

/// <summary>Download/verify failure carrying a stable reason code for the log.</summary>
public sealed class UpdateException : Exception
{
    public string Reason { get; }

    /// <summary>
    /// Without a message the reason code doubles as the exception message.
    /// </summary>
    public UpdateException(string reason, string? message = null, Exception? inner = null)
        : base(message ?? reason, inner)
    {
        Reason = reason;
    }
}
