/*
 * Exports the database table by table along with its schema and media keys, and restores the
 * database from per-table streams.
 */
namespace PelroVik.Application;

public interface IBackupDatabase
{
    Task<BackupSchema> SchemaAsync(CancellationToken ct);
    Task<IReadOnlyList<string>> MediaKeysAsync(CancellationToken ct);
    Task<long> ExportTableAsync(BackupTable table, Stream destination, CancellationToken ct);
    Task RestoreAsync(BackupSchema schema, Func<string, Stream> openTable, IReadOnlyDictionary<string, string> mediaKeys,
        IReadOnlyList<string> oldMediaKeys, CancellationToken ct);
}
