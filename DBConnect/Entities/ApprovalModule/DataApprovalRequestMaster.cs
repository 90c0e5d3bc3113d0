/*
 * One approval request for a record of a table, carrying its request type, its status and the
 * level it has reached out of the total number of levels.
 */
namespace HIS.DBConnect.Entities.ApprovalModule;

public class DataApprovalRequestMaster
{
    public Guid Id { get; set; }

    public string TableName { get; set; } = string.Empty;

    public Guid RecordId { get; set; }

    public string RequestType { get; set; } = string.Empty;

    public int CurrentLevel { get; set; }

    public int TotalLevel { get; set; }

    /// <summary>
    /// The tests and the example store Pending, Approved and Rejected here.
    /// </summary>
    public string Status { get; set; } = string.Empty;

    public Guid RequestedBy { get; set; }

    public DateTime RequestedOn { get; set; }

    public Guid TenantId { get; set; }

    public Guid EntityId { get; set; }

    public Guid CreatedBy { get; set; }

    public DateTime CreatedOn { get; set; }

    public bool IsActive { get; set; }

    public bool IsDelete { get; set; }
}
