/*
 * Enumerates the ways startup database preparation can end.
 */
namespace Pos.Infrastructure.Database;
public enum StartupOutcome { Ready, Migrated, NotConfigured, CannotConnect, NewerSchema, BackupFailed, LockTimeout, MigrationFailed }
