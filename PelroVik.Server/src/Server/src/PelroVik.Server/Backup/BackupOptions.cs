namespace PelroVik.Server.Backup;

public sealed class BackupOptions
{
    /// <summary>Maximum accepted upload (the default is 2 GiB).</summary>
    public long MaxArchiveBytes { get; set; } = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Ceiling for the archive's expanded size. The default is 8 GiB.
    /// </summary>
    public long MaxExpandedBytes { get; set; } = 8L * 1024 * 1024 * 1024;
}
