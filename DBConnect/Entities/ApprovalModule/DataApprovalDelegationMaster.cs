namespace HIS.DBConnect.Entities.ApprovalModule;

/// <summary>
/// Lets ToUserId act for FromUserId between StartDate and EndDate.
/// </summary>
public class DataApprovalDelegationMaster
{
    public Guid Id { get; set; }

    public Guid FromUserId { get; set; }

    public Guid ToUserId { get; set; }

    public bool IsActive { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public Guid TenantId { get; set; }

    public Guid EntityId { get; set; }
}
