/*
 * Renames the EF model to lower-case snake_case. This covers columns without an explicit name,
 * primary and alternate keys, and indexes and foreign keys that still carry EF's default IX_ or
 * FK_ names. Apply walks every entity type once and reads its table name as it stands, so table
 * names must already be final when it runs. Convert does the word splitting.
 */
using Microsoft.EntityFrameworkCore;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// PostgreSQL folds unquoted identifiers to lower case, and the seed SQL plus every
/// raw query is written that way (cloud_id, not "CloudId"). Models therefore carry
/// explicit snake_case column names instead of EF's own PascalCase mapping.
/// </summary>
internal static class SnakeCase
{
    public static void Apply(ModelBuilder builder)
    {
        foreach (var entityType in builder.Model.GetEntityTypes())
        {
            var table = entityType.GetTableName()!;
            foreach (var property in entityType.GetProperties())
            {
                if (property.FindAnnotation(Microsoft.EntityFrameworkCore.Metadata.RelationalAnnotationNames.ColumnName) is null)
                {
                    // Also drop a trailing 'Utc' (the C# "is this a timestamp" marker), so a
                    // timestamptz C# property can map to its snake_case column: OccurredUtc
                    // -> occurred, StartedUtc -> started, and so on.
                    var name = property.Name.EndsWith("Utc", StringComparison.Ordinal)
                        ? property.Name[..^3]
                        : property.Name;
                    property.SetColumnName(Convert(name));
                }
            }
            foreach (var key in entityType.GetKeys())
            {
                // Every primary key is named pk_{table}, whatever it was called before; alternate
                // keys keep their own name, converted.
                key.SetName(key.IsPrimaryKey() ? $"pk_{table}" : Convert(key.GetName()!));
            }
            foreach (var index in entityType.GetIndexes())
            {
                // Explicitly set index names other than EF's IX_ defaults are left alone; the rest
                // become ix_{table}_{columns}.
                if (index.GetDatabaseName() is null || index.GetDatabaseName()!.StartsWith("IX_", StringComparison.Ordinal))
                    index.SetDatabaseName($"ix_{table}_{string.Join("_", index.Properties.Select(p => Convert(p.Name)))}");
            }
            foreach (var fk in entityType.GetForeignKeys())
            {
                // Only EF-style FK_ names are replaced, for example with fk_{table}_{columns}, so
                // a constraint name set by hand survives.
                if (fk.GetConstraintName() is { } name && name.StartsWith("FK_", StringComparison.Ordinal))
                    fk.SetConstraintName($"fk_{table}_{string.Join("_", fk.Properties.Select(p => Convert(p.Name)))}");
            }
        }
    }

    /// <summary>
    /// Splits before an upper-case letter that follows a lower-case one, or that ends an upper-case
    /// run before a lower-case letter. CloudId gives cloud_id and SKUCode gives sku_code; digits
    /// and other characters pass through unchanged.
    /// </summary>
    public static string Convert(string name)
    {
        var buffer = new System.Text.StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsUpper(ch))
            {
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                    buffer.Append('_');
                buffer.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                buffer.Append(ch);
            }
        }
        return buffer.ToString();
    }
}
