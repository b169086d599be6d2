/*
 * Holds the fixed database path and polling settings, whose defaults can be replaced only when the
 * object is initialized.
 */
namespace DalsaBex.Service.Fusion;

public sealed class FusionOptions
{
    public const string DatabasePath = @"C:\VallaZa\WS_DataBase\MySQL\data\workshop_db\1_dbFusion.mdb";

    public TimeSpan MonitorInterval { get; init; } =
        TimeSpan.FromSeconds(5);

    public TimeSpan IfoodPollingInterval { get; init; } =
        TimeSpan.FromSeconds(30);

    public TimeSpan Food99QueueInterval { get; init; } =
        TimeSpan.FromSeconds(5);

    public int MaxFood99EventsPerCycle { get; init; } = 10;
}
