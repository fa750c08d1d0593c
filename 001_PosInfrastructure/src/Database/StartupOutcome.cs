/*
 * Enumerates the ways startup database preparation can end, and Failed for a start that broke
 * after the database was ready.
 */
namespace Pos.Infrastructure.Database;
public enum StartupOutcome { Ready, Migrated, NotConfigured, CannotConnect, NewerSchema, BackupFailed, LockTimeout, MigrationFailed, Failed }
