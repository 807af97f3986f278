/*
 * Raised when an update check cannot be completed, carrying the reason.
 */
namespace VelneZo.Update;

public sealed class UpdateCheckUnavailableException(string reason, Exception? inner = null)
    : HttpRequestException($"Could not check for updates: {reason}.", inner);
