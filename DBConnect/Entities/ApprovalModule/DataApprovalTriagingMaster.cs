namespace HIS.DBConnect.Entities.ApprovalModule;

/// <summary>
/// One approver's action on one level of a request.
/// </summary>
public class DataApprovalTriagingMaster
{
    public Guid Id { get; set; }

    public Guid WorkflowRequestId { get; set; }

    public int LevelNo { get; set; }

    public Guid ApprovedBy { get; set; }

    public DateTime ApprovedOn { get; set; }

    public string Status { get; set; } = string.Empty;

    public string? Remarks { get; set; }
}
