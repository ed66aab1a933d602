using OpenCvSharp;
using OpenCvSharp.Features2D;

namespace OmrGrader.Core.Recognition;

/// <summary>Keypoints and descriptors of one image, for feature-based alignment.</summary>
internal sealed record FeatureSet(FeatureKind Kind, KeyPoint[] KeyPoints, Mat Descriptors) : IDisposable
{
    public static FeatureSet Compute(Mat gray, FeatureKind kind)
    {
        using Feature2D detector = kind == FeatureKind.Orb
            ? ORB.Create(nFeatures: 6000)
            : SIFT.Create(nFeatures: 6000);
        var descriptors = new Mat();
        // No mask is passed, so keypoints are detected over the whole image.
        detector.DetectAndCompute(gray, null, out KeyPoint[] keyPoints, descriptors);
        return new FeatureSet(kind, keyPoints, descriptors);
    }

    /// <summary>Binary ORB descriptors compare by Hamming distance, SIFT ones by L2.</summary>
    public NormTypes Norm => Kind == FeatureKind.Orb ? NormTypes.Hamming : NormTypes.L2;

    /// <summary>
    /// Only Descriptors holds native memory, and the caller owns the set and must dispose it.
    /// </summary>
    public void Dispose() => Descriptors.Dispose();
}
