using System.IO;

namespace DesktopGauge.Sensors;

/// <summary>
/// Space on one fixed volume, read from the operating system. Sizes are in decimal gigabytes, as
/// drives are sold.
/// </summary>
public sealed class DriveSpaceTelemetry
{
    private const double BytesPerGb = 1_000_000_000;

    private readonly string _rootPath;

    private DriveSpaceTelemetry(DriveInfo drive)
    {
        _rootPath = drive.Name;
        // "C:\" gives "C:"; a root without a trailing separator, such as "/", is kept as it is.
        var key = drive.Name.TrimEnd('\\', '/');
        if (key.Length == 0) key = drive.Name;
        MetricIdPrefix = "/volume/" + key;
        GroupId = "storage-volume:" + key;
        GroupLabel = "Drive " + key;
        TotalGbScale = drive.TotalSize / BytesPerGb;
    }

    public string MetricIdPrefix { get; }
    public string GroupId { get; }
    public string GroupLabel { get; }
    /// <summary>The volume's total size when it was discovered, in GB.</summary>
    public double TotalGbScale { get; }

    /// <summary>One entry per ready fixed volume that has a size. A volume that cannot be read is
    /// left out.</summary>
    public static IReadOnlyList<DriveSpaceTelemetry> Discover()
    {
        var volumes = new List<DriveSpaceTelemetry>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady && drive.TotalSize > 0)
                        volumes.Add(new DriveSpaceTelemetry(drive));
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return volumes;
    }

    public MetricReading ReadUsedPercent() => Read(drive => (drive.TotalSize - drive.TotalFreeSpace) * 100.0 / drive.TotalSize);

    public MetricReading ReadFreeGb() => Read(drive => drive.TotalFreeSpace / BytesPerGb);

    public MetricReading ReadUsedGb() => Read(drive => (drive.TotalSize - drive.TotalFreeSpace) / BytesPerGb);

    public MetricReading ReadCapacityGb() => Read(drive => drive.TotalSize / BytesPerGb);

    /// <summary>Each read asks the volume again, so a removed or emptied volume shows at once.</summary>
    private MetricReading Read(Func<DriveInfo, double> value)
    {
        try
        {
            var drive = new DriveInfo(_rootPath);
            return drive.IsReady && drive.TotalSize > 0
                ? MetricReading.Ok(value(drive))
                : MetricReading.Unavailable("drive is not ready");
        }
        catch (Exception ex)
        {
            return MetricReading.Unavailable($"drive space could not be read: {ex.GetType().Name}");
        }
    }
}
