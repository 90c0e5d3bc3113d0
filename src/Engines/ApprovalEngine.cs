/*
 * Advances a multi-level approval request by one step and, at the last level, applies the request
 * to the target record. The record is resolved at run time from the request's table name and
 * record id. Its workflow columns are written by reflection, so any property an entity lacks is
 * skipped silently. GetTotalLevelsAsync reads the level count from the approval matrix.
 * ProcessApprovalAsync either moves the request to the next level or hands it to FinalCommitAsync,
 * and each path ends in a SaveChangesAsync call on the shared context.
 */
using HIS.Workflow.Helpers;
using HIS.Workflow.Models;
using HIS.DBConnect;
using HIS.DBConnect.Entities.ApprovalModule;
using Microsoft.EntityFrameworkCore;

namespace HIS.Workflow.Engines
{
    public class ApprovalEngine
    {
        /// <summary>
        /// Shared by every method; the reflective changes made to tracked entities are persisted
        /// only by the SaveChangesAsync calls on this same context.
        /// </summary>
        private readonly HISDBConnect _context;

        public ApprovalEngine(HISDBConnect context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns the highest LevelNo among active matrix rows for the table, not the number of
        /// rows; for levels 1, 3 and a null entry it returns 3.
        /// </summary>
        public async Task<int> GetTotalLevelsAsync(string tableName)
        {
            var levels = await _context.DataApprovalMatrixMaster
                .Where(x => x.TableName == tableName && x.IsActive)
                .Select(x => x.LevelNo)
                .ToListAsync();

            // Max over nullable values skips nulls, so it is null only when every active row lacks
            // a LevelNo; that case and a table with no active rows both throw.
            if (!levels.Any() || levels.Max() == null)
                throw new Exception("No workflow levels configured for table " + tableName);

            return levels.Max()!.Value;
        }

        public async Task<WorkflowResult> ProcessApprovalAsync(DataApprovalRequestMaster workflow)
        {
            // ✅ Get correct entity
            var entityType = Type.GetType(
                $"HIS.DBConnect.Entities.CommonModule.{workflow.TableName}, HIS.DBConnect");

            // If the table name matches no type in the CommonModule namespace, entity stays null,
            // the property updates below are skipped and only the save runs.
            object? entity = entityType != null
                ? await _context.FindAsync(entityType, workflow.RecordId)
                : null;

            // Checked before the increment, so a final request keeps its CurrentLevel; the entity
            // fetched above is not used on this path because FinalCommitAsync looks it up again.
            if (WorkflowHelper.IsFinalLevel(workflow.CurrentLevel, workflow.TotalLevel))
            {
                workflow.Status = WorkflowHelper.ApprovedText;
                await FinalCommitAsync(workflow);

                return new WorkflowResult
                {
                    IsFinalApproval = true,
                    CurrentLevel    = workflow.CurrentLevel,
                    TotalLevel      = workflow.TotalLevel,
                    Status          = workflow.Status
                };
            }

            // ✅ Move to next level
            workflow.CurrentLevel++;

            if (entity != null)
            {
                // Stores the level just passed rather than the new one: a request moving from
                // level 1 to level 2 stamps ApprovalLevel 1.
                entity.GetType().GetProperty("ApprovalLevel")?
                    .SetValue(entity, workflow.CurrentLevel - 1);
                // Cast to byte because SetValue does no conversion and rejects a value whose type
                // differs from the property's.
                entity.GetType().GetProperty("WorkflowStatus")?
                    .SetValue(entity, (byte)WorkflowHelper.Pending);
                entity.GetType().GetProperty("ModifyOn")?
                    .SetValue(entity, DateTime.UtcNow);
            }

            await _context.SaveChangesAsync();

            return new WorkflowResult
            {
                IsFinalApproval = false,
                CurrentLevel    = workflow.CurrentLevel,
                TotalLevel      = workflow.TotalLevel,
                Status          = WorkflowHelper.PendingText
            };
        }

        // ================= FINAL COMMIT =================

        private async Task FinalCommitAsync(DataApprovalRequestMaster workflow)
        {
            var entityType = Type.GetType(
                $"HIS.DBConnect.Entities.CommonModule.{workflow.TableName}, HIS.DBConnect");

            // When the type or record cannot be found, the method still saves, so other changes
            // tracked on the context are written, but the target record is left unchanged.
            if (entityType == null) { await _context.SaveChangesAsync(); return; }

            var entity = await _context.FindAsync(entityType, workflow.RecordId);
            if (entity == null) { await _context.SaveChangesAsync(); return; }

            // ✅ Handle Update — apply staged data from history
            if (string.Equals(workflow.RequestType, "Update",
                              StringComparison.OrdinalIgnoreCase))
            {
                // Only the newest Update history row by RequestedOn is applied; older staged
                // versions for the same record are ignored.
                var history = await _context.HIS_MasterHistory
                    .Where(x => x.RecordId == workflow.RecordId &&
                                x.TableName == workflow.TableName &&
                                x.ActionType == "Update")
                    .OrderByDescending(x => x.RequestedOn)
                    .FirstOrDefaultAsync();

                if (history?.NewData != null && !string.IsNullOrWhiteSpace(history.NewData))
                {
                    // NewData holds the whole entity as JSON and is deserialized to the runtime
                    // entity type, so its properties line up one-to-one with the tracked record.
                    var stagedEntity = System.Text.Json.JsonSerializer
                        .Deserialize(history.NewData, entityType);

                    if (stagedEntity != null)
                    {
                        // ✅ Only copy non-audit, non-workflow fields
                        var protectedProps = new[]
                        {
                            "Id", "CreatedBy", "CreatedOn", "TenantId", "EntityId",
                            "WorkflowStatus", "ApprovalLevel", "IsLocked",
                            "UnderUserApporval", "VersionNumber"
                        };

                        // Every writable public property outside the protected list is copied,
                        // including ones whose staged value is null, so the staged data replaces
                        // those columns outright; ModifyOn copied here is overwritten below.
                        foreach (var prop in entityType.GetProperties()
                            .Where(p => p.CanWrite &&
                                        !protectedProps.Contains(p.Name)))
                        {
                            prop.SetValue(entity, prop.GetValue(stagedEntity));
                        }
                    }
                }
            }

            // ✅ Handle Delete — soft delete native entity
            if (string.Equals(workflow.RequestType, "Delete",
                              StringComparison.OrdinalIgnoreCase))
            {
                // A delete is recorded as flags on the row rather than removing it, so the record
                // remains in the table.
                entity.GetType().GetProperty("IsDelete")?.SetValue(entity, true);
                entity.GetType().GetProperty("IsActive")?.SetValue(entity, false);
            }

            // ✅ Update workflow status on native entity
            entity.GetType().GetProperty("WorkflowStatus")?
                .SetValue(entity, (byte)WorkflowHelper.Approved);
            entity.GetType().GetProperty("IsLocked")?
                .SetValue(entity, false);
            // Ends at TotalLevel, whereas the non-final path stores the level just passed.
            entity.GetType().GetProperty("ApprovalLevel")?
                .SetValue(entity, workflow.TotalLevel);
            entity.GetType().GetProperty("UnderUserApporval")?
                .SetValue(entity, null);
            entity.GetType().GetProperty("ModifyOn")?
                .SetValue(entity, DateTime.UtcNow);

            // ✅ Increment version number
            var versionProp = entity.GetType().GetProperty("VersionNumber");
            if (versionProp != null)
            {
                var current     = versionProp.GetValue(entity);
                // A null version counts as 0, so a record's first approval gives version 1, and an
                // existing 4 becomes 5.
                long currentVal = current == null ? 0 : Convert.ToInt64(current);
                versionProp.SetValue(entity, currentVal + 1);
            }

            await _context.SaveChangesAsync();
        }
    }
}
