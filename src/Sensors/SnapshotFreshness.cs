/*
 * Names how current a sensor snapshot is; NoData, the first member, is the default value.
 */
namespace DesktopGauge.Sensors;

public enum SnapshotFreshness
{
    NoData,
    Fresh,
    RetainedAfterPollFailure,
    Stale
}
