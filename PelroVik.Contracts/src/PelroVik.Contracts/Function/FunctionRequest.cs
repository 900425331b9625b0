/*
 * Settable record of function settings, where unset strings fall back to fixed defaults rather
 * than null.
 */
namespace PelroVik.Contracts;

public record class FunctionRequest
{
    public int FunctionNumber { get; set; }
    public string Name { get; set; } = "";
    public string IconType { get; set; } = "built-in";
    public string IconKey { get; set; } = "Generic";
    /// <summary>
    /// Null unless a caller sets it.
    /// </summary>
    public Guid? CustomIconId { get; set; }
    public string Mode { get; set; } = "toggle";
    public int SortOrder { get; set; }
}
