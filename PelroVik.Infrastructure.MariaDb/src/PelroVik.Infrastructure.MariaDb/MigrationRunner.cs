/*
 * Applies the SQL schema scripts embedded in the assembly in ordinal filename order, through an
 * IMigrationSession that does the database work. RunAsync initializes the session and reads its
 * history, then stops unless every recorded entry is applied, matches a known script and has an
 * unchanged checksum. Only after that check passes are unrecorded scripts applied one by one, and
 * the first failure ends the run.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace PelroVik.Infrastructure.MariaDb;

/// <summary>A schema file built into the server assembly. The SHA-256 checksum protects applied history.</summary>
public sealed record SqlMigration(string Filename, string Sql)
{
    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes of Sql, so any edit to an applied script
    /// changes the value.
    /// </summary>
    public string Checksum => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Sql)));
    /// <summary>
    /// Reads every manifest resource ending in ".sql", in the order the assembly lists them;
    /// sorting happens in RunAsync.
    /// </summary>
    public static async Task<IReadOnlyList<SqlMigration>> LoadEmbeddedAsync(CancellationToken cancellationToken)
    {
        var assembly = typeof(SqlMigration).Assembly;
        var result = new List<SqlMigration>();
        foreach (var resource in assembly.GetManifestResourceNames().Where(name => name.EndsWith(".sql", StringComparison.Ordinal)))
        {
            await using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            // Keeps only the segment before the extension, e.g. "Pkg.Migrations.001_init.sql"
            // becomes "001_init.sql", so a filename with dots of its own is cut to its last part.
            result.Add(new SqlMigration(resource.Split('.')[^2] + ".sql", await reader.ReadToEndAsync(cancellationToken)));
        }
        return result;
    }
}
/// <summary>
/// RunAsync accepts only entries whose Status is "applied".
/// </summary>
public sealed record MigrationHistory(string Filename, string Checksum, string Status);
/// <summary>
/// RunAsync calls InitializeAsync, then ReadHistoryAsync, then ApplyAsync once for each pending
/// migration.
/// </summary>
public interface IMigrationSession : IAsyncDisposable
{
    Task InitializeAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<MigrationHistory>> ReadHistoryAsync(CancellationToken cancellationToken);
    Task ApplyAsync(SqlMigration migration, CancellationToken cancellationToken);
}

public sealed class MigrationRunner(ILogger<MigrationRunner> logger)
{
    public async Task RunAsync(IMigrationSession session, IEnumerable<SqlMigration> migrations, CancellationToken cancellationToken)
    {
        // Ordinal ordering puts "10_x.sql" before "2_x.sql", so numeric prefixes order as numbers
        // only when they have equal width.
        var ordered = migrations.OrderBy(m => m.Filename, StringComparer.Ordinal).ToArray();
        // An ambiguous filename cannot safely decide whether a partially applied change has already run.
        if (ordered.Select(m => m.Filename).Distinct(StringComparer.Ordinal).Count() != ordered.Length) throw new InvalidOperationException("Duplicate migration filenames.");
        await session.InitializeAsync(cancellationToken);
        var history = await session.ReadHistoryAsync(cancellationToken);

        // Validate stored work before running any pending statement so readiness is never exposed on partial state.
        foreach (var entry in history)
        {
            // After the duplicate check at most one script matches; an entry whose script is no
            // longer embedded yields null and stops the run.
            var expected = ordered.SingleOrDefault(m => m.Filename == entry.Filename);
            if (entry.Status != "applied" || expected is null || expected.Checksum != entry.Checksum) throw new InvalidOperationException($"Migration history needs operator review: {entry.Filename}.");
        }

        foreach (var migration in ordered)
        {
            // Checked before each migration; ApplyAsync also receives the token.
            cancellationToken.ThrowIfCancellationRequested();
            // History was read once before the loop, so a script is skipped only if it was
            // recorded at that point.
            if (history.Any(h => h.Filename == migration.Filename)) { logger.LogInformation("Migration {Migration} already applied", migration.Filename); continue; }
            logger.LogInformation("Applying migration {Migration}", migration.Filename);
            try
            {
                await session.ApplyAsync(migration, cancellationToken);
                logger.LogInformation("Migration {Migration} applied", migration.Filename);
            }
            catch
            {
                // The exception is rethrown after logging, so later migrations are not attempted.
                logger.LogError("Migration {Migration} failed; readiness remains unavailable", migration.Filename);
                throw;
            }
        }
    }
}
