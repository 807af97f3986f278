namespace VelneZo.Update;

public sealed record UpdateProgress(
    string Stage,
    long CompletedBytes = 0,
    long TotalBytes = 0,
    int CurrentFileNumber = 0,
    int TotalFiles = 0,
    string? CurrentFile = null,
    double BytesPerSecond = 0,
    long TransferredBytes = 0);

/// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;, which posts to a captured context.</summary>
public sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
{
    public void Report(T value) => handler(value);
}
