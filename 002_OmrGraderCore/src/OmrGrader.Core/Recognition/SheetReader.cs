using OpenCvSharp;

namespace OmrGrader.Core.Recognition;

/// <summary>The outcome of trying one configuration against a scan.</summary>
/// <param name="Reading">The reading, or <c>null</c> when alignment failed.</param>
/// <param name="Aligned">The scan warped into reference geometry, for overlay rendering. Dispose when done.</param>
public sealed record SheetReadResult(SheetReading Reading, Mat Aligned) : IDisposable
{
    public void Dispose() => Aligned?.Dispose();
}
