/*
 * MigrationState is a flag that can be set but not cleared, read and written with Volatile.
 * MariaDbReadiness opens a connection, runs SELECT 1, and reports whether that worked together
 * with the current flag value.
 */
using PelroVik.Application;
using MySqlConnector;

namespace PelroVik.Infrastructure.MariaDb;

public sealed class MigrationState
{
    private int applied;

    /// <summary>
    /// Applied reads 1 only after MarkApplied, and no member resets it.
    /// </summary>
    public bool Applied => Volatile.Read(ref applied) == 1;

    public void MarkApplied() => Volatile.Write(ref applied, 1);
}

public sealed class MariaDbReadiness(MariaDbConnectionFactory factory,
    MigrationState state) : IDatabaseReadiness
{
    public async Task<DatabaseReadiness> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var connection=await factory.OpenAsync(cancellationToken);
            await using var command=new MySqlCommand("SELECT 1;",connection);
            await command.ExecuteScalarAsync(cancellationToken);
            return new DatabaseReadiness(true,state.Applied);
        }
        catch(MySqlException)
        {
            return new DatabaseReadiness(false,state.Applied);
        }
    }
}
