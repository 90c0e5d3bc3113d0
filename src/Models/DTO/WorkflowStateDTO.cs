/*
 * Snapshot of a record's latest approval request; the Approved default is what a record with no
 * request reports.
 */
namespace HIS.Workflow.Models.DTO;

public class WorkflowStateDTO
{
    public Guid? WorkflowRequestId { get; set; }

    public string Status { get; set; } = "Approved";

    public int CurrentLevel { get; set; }

    public int TotalLevel { get; set; }

    public bool IsLocked { get; set; }
}
