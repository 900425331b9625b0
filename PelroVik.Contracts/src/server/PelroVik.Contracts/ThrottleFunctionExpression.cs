namespace PelroVik.Contracts;

// Written from what ThrottleFunctionData uses of them.
public enum ThrottleFunctionType { Switch }
public enum ThrottleFunctionExpressionMode { Present }

public sealed class ThrottleFunctionExpression
{
    /// <summary>
    /// Mode defaults to Present, the enum's only and zero value.
    /// </summary>
    public ThrottleFunctionExpressionMode Mode { get; set; }
}
