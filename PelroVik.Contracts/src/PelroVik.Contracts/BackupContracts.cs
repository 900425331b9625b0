/*
 * Shapes for a two-step backup restore. A preview returns a Token, counts of what the backup holds
 * and whether a password is needed; the restore request sends the same Token back with the
 * optional password. Each result reports success and error text as separate members.
 */
using System.Text.Json;

namespace PelroVik.Contracts;

public sealed class BackupPreviewDto
{
    public string Token { get; init; } = string.Empty;

    public bool RequiresPassword { get; init; }

    public int Version { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public bool AdministratorExists { get; init; }

    public int Schemas { get; init; }

    public int RollingStockFiles { get; init; }

    public int TrackPlanFiles { get; init; }
}

public sealed class BackupRestoreRequest
{
    public string Token { get; set; } = string.Empty;

    public string? Password { get; set; }
}

public sealed class BackupRestoreResult
{
    public bool Success { get; init; }

    public string? Error { get; init; }

    public bool Restarted { get; init; }
}

public sealed class BackupClientResult
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public bool Incompatible { get; init; }

    public string? Error { get; init; }
}
