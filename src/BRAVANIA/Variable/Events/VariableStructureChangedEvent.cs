using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Events;

/// <summary>变量结构变更事件的载荷，经事件聚合器发布给编辑器等订阅者。</summary>
public sealed class VariableStructureChangedEvent
{
    public VariableStructureChangedEvent(VariableStructureChangeSet changeSet)
    {
        ChangeSet = changeSet;
    }

    public VariableStructureChangeSet ChangeSet { get; }
}
