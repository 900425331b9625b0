namespace PelroVik.Server.Media;

public sealed class MediaOptions
{
    /// <summary>Folder that holds the stored images; a relative path is resolved from the working directory.</summary>
    public string RootPath { get; set; } = "media";

    public long LocomotiveImageMaxBytes { get; set; } = 10L * 1024 * 1024;

    public long FunctionIconMaxBytes { get; set; } = 1024L * 1024;

    public int MaxDimension { get; set; } = 8192;

    /// <summary>
    /// 16777216 pixels is 4096 × 4096, a quarter of MaxDimension squared.
    /// </summary>
    public long MaxPixels { get; set; } = 16777216;
}
