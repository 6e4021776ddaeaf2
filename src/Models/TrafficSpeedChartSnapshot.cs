namespace DrasaVex.Models;

/// <summary>
/// 流量速率图的一帧数据：最近若干秒的上传 / 下载速率（字节每秒），最旧的在前。
/// </summary>
public sealed class TrafficSpeedChartSnapshot
{
    public required int SampleCount { get; init; }

    public required double MaxBytesPerSecond { get; init; }

    public required string MaxSpeedLabel { get; init; }

    public required double[] UploadSamples { get; init; }

    public required double[] DownloadSamples { get; init; }
}
