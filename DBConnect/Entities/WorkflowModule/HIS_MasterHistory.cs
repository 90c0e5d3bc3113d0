namespace HIS.DBConnect.Entities.WorkflowModule;

/// <summary>
/// One create, update or delete of a record under workflow, as JSON snapshots.
/// </summary>
public class HIS_MasterHistory
{
    public Guid Id { get; set; }

    public string TableName { get; set; } = string.Empty;

    public Guid RecordId { get; set; }

    public string ActionType { get; set; } = string.Empty;

    public string? OldData { get; set; }

    public string? NewData { get; set; }

    public long VersionNumber { get; set; }

    public Guid RequestedBy { get; set; }

    public DateTime RequestedOn { get; set; }

    public Guid TenantId { get; set; }

    public Guid EntityId { get; set; }
}
