/*
 * Names the sources a reading can come from; MetricDescriptor carries one and passes it to
 * SensorExplanation.Describe.
 */
namespace DesktopGauge.Sensors;

public enum Provenance
{
    HardwareSensor,
    DriverReported,
    OperatingSystem,
    OsUtility,
    OsAggregate
}
