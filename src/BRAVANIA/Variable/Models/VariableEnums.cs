namespace BRAVANIA.Variable.Models;

public enum VarType
{
    Int,
    Double,
    Decimal,
    Bool,
    String
}

public enum VarAccess
{
    ReadWrite,
    ReadOnly
}

public enum VarSource
{
    User,
    Formula,
    BitInput,
    BitOutput,
    AnalogInput,
    AnalogOutput
}

public enum VarQuality
{
    Good,
    Uncertain,
    Uninitialized
}

/// <summary>System variables are kept by boards and plug-ins; Runtime ones belong to a run scope.</summary>
public enum VariableKind
{
    User,
    System,
    Runtime
}

/// <summary>写入判决，写入轨迹按它记录每一次写入的结果。</summary>
public enum WriteVerdict
{
    Applied,
    NoChange,
    NotFound,
    ForbiddenByAccess,
    ConvertFailed,
    SuppressedDeadband,
    SetterRejected,
    SetterFailed
}

public enum VariableStructureChangeKind
{
    Added,
    Updated,
    Removed,
    Reset
}
