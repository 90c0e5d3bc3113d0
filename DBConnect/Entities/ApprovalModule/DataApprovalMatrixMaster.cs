namespace HIS.DBConnect.Entities.ApprovalModule;

/// <summary>
/// One approval level of a table: the approver is a user or a role.
/// </summary>
public class DataApprovalMatrixMaster
{
    public Guid Id { get; set; }

    public string TableName { get; set; } = string.Empty;

    public int? LevelNo { get; set; }

    public Guid? UserId { get; set; }

    public Guid? RoleId { get; set; }

    public bool IsActive { get; set; }

    public Guid TenantId { get; set; }

    public Guid EntityId { get; set; }
}
