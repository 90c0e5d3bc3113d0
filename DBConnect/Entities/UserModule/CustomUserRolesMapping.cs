/*
 * Gives a user a role within one tenant and entity, with active and soft-delete flags.
 */
namespace HIS.DBConnect.Entities.UserModule;

public class CustomUserRolesMapping
{
    public Guid Id { get; set; }

    public Guid UserId { get; set; }

    public Guid RoleId { get; set; }

    public bool IsActive { get; set; }

    public bool IsDelete { get; set; }

    public Guid TenantId { get; set; }

    public Guid EntityId { get; set; }
}
