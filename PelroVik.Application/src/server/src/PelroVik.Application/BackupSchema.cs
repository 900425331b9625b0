/*
 * Holds a backup's table descriptions and migration list together in one immutable record.
 */
namespace PelroVik.Application;

public sealed record BackupSchema(IReadOnlyList<BackupTable> Tables, IReadOnlyList<BackupMigration> Migrations);
