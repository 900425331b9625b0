/*
 * Both fields hold the options of the same source-generated ContentJsonContext instance.
 */
using System.Text.Json;

namespace PelroVik.Contracts;

public static class ContentJsonOptions
{
    public static readonly JsonSerializerOptions Options = ContentJsonContext.Default.Options;
    public static readonly JsonSerializerOptions RestoreRequestOptions = ContentJsonContext.Default.Options;
}
