/*
 * Carries an HTTP-style Status and a machine-readable Code next to the message; the factories
 * cover missing content (404), a slug clash (409) and content a setup still uses (409).
 */
namespace PelroVik.Application;

/// <summary>Expected content failure with a stable API status and code.</summary>
public sealed class ContentException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public static ContentException Missing() => new(404, "not_found",
        "The requested content does not exist.");
    public static ContentException DuplicateSlug() => new(409, "duplicate_slug",
        "This slug is already in use.");
    public static ContentException Referenced() => new(409, "referenced",
        "A setup still references this content.");
}
