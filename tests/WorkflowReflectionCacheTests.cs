/*
 * Tests the reflection helper that reads and writes properties by name regardless of case. The
 * tests cover type conversion in both directions, a default for a missing property on Get, and the
 * exceptions thrown for a missing property, a null value under Require, an overflowing conversion
 * and a null target.
 */
using HIS.DBConnect.Entities.CommonModule;
using HIS.Workflow.Helpers;

namespace HIS.Workflow.Tests;

public class WorkflowReflectionCacheTests
{
    [Fact]
    public void ReadsAndWritesPropertiesByNameIgnoringCase()
    {
        var record = new DepartmentMaster { Name = "Cardiology", VersionNumber = 5 };

        // An int is written into the long VersionNumber, so Set has to convert the value to the
        // property's type.
        WorkflowReflectionCache.Set(record, "versionnumber", 3);
        WorkflowReflectionCache.Set(record, "MODIFYBY", Guid.Empty);

        Assert.Equal(3L, record.VersionNumber);
        Assert.Equal(Guid.Empty, record.ModifyBy);
        Assert.Equal("Cardiology", WorkflowReflectionCache.Get(record, "name"));
        Assert.Equal(3, WorkflowReflectionCache.Get<int?>(record, "VersionNumber"));
        // Get returns the type's default instead of throwing when no property has that name.
        Assert.Equal(0L, WorkflowReflectionCache.Get<long>(record, "Missing"));
        Assert.Equal(Guid.Empty, WorkflowReflectionCache.Require<Guid>(record, "modifyby"));
        Assert.True(WorkflowReflectionCache.HasProperty<DepartmentMaster>("isactive"));
        Assert.False(WorkflowReflectionCache.HasProperty(record, "Missing"));
    }

    [Fact]
    public void FailsAsDocumented()
    {
        var record = new DepartmentMaster { VersionNumber = long.MaxValue };

        Assert.Throws<InvalidOperationException>(() => WorkflowReflectionCache.Require<Guid>(record, "Missing"));
        // ModifyOn is null on a new record, so Require throws instead of returning a default
        // DateTime.
        Assert.Throws<InvalidOperationException>(() => WorkflowReflectionCache.Require<DateTime>(record, "ModifyOn"));
        Assert.Throws<InvalidOperationException>(() => WorkflowReflectionCache.Set(record, "Missing", 1));
        // long.MaxValue does not fit in an int, so the conversion overflows.
        Assert.Throws<OverflowException>(() => WorkflowReflectionCache.Get<int?>(record, "VersionNumber"));
        Assert.Throws<ArgumentNullException>(() => WorkflowReflectionCache.Get(null!, "Name"));
    }
}
