/*
 * Holds one counter's startup settings (its id, the database endpoint and its folders) and saves
 * them as indented camelCase JSON. The file path comes from an environment variable, or from the
 * shared program-data folder when the variable is not set. When the counter connects, it builds
 * the connection string from the endpoint, and the stored password is unprotected only at that
 * point.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pos.Infrastructure.Database;

/// <summary>What one counter is told to start with.</summary>
public sealed class CounterConfig
{
    public int CounterId { get; set; } = 1;

    public DatabaseEndpoint Database { get; set; } = new();

    /// <summary>Where automatic backups go. Defaults to the program-data folder.</summary>
    public string? BackupFolder { get; set; }

    /// <summary>The PostgreSQL tools folder, for one-click backup and restore.</summary>
    public string? PgBinFolder { get; set; }

    /// <summary>
    /// Not written to the file; when no folder is set, it is computed on each read as a backups
    /// folder under the app folder.
    /// </summary>
    [JsonIgnore]
    public string EffectiveBackupFolder => BackupFolder
        ?? Path.Combine(CounterConfigStore.AppFolder, "backups");

    /// <summary>Builds the connection string, unprotecting the stored password.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public string ConnectionString(string? database = null) => new Npgsql.NpgsqlConnectionStringBuilder
    {
        Host = Database.Host,
        Port = Database.Port,
        Database = database ?? Database.Name,
        Username = Database.Username,
        Password = SecretProtector.Unprotect(Database.ProtectedPassword),
        ApplicationName = "PosDesktop",
        Timeout = 10,
    }.ConnectionString;
}

public sealed class DatabaseEndpoint
{
    public string Host { get; set; } = "localhost";
    /// <summary>
    /// This default is the usual PostgreSQL port, not InstalledShopPort.
    /// </summary>
    public int Port { get; set; } = 5432;
    public string Name { get; set; } = "pos";
    public string Username { get; set; } = "pos_app";
    /// <summary>
    /// Holds base64 text made by SecretProtector.Protect; an empty value gives an empty password.
    /// </summary>
    public string ProtectedPassword { get; set; } = string.Empty;
}

/// <summary>Reads and writes counter.json in the shared program-data folder.</summary>
public static class CounterConfigStore
{
    public const string OverrideVariable = "POS_COUNTER_CONFIG";

    /// <summary>The port the installer's own PostgreSQL instance listens on.</summary>
    public const int InstalledShopPort = 54329;

    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PosDesktop");

    public static string AppFolder => DataFolder;

    /// <summary>
    /// An empty variable counts as unset, so the default path is used.
    /// </summary>
    public static string DefaultPath =>
        Environment.GetEnvironmentVariable(OverrideVariable) is { Length: > 0 } v
            ? v
            : Path.Combine(AppFolder, "counter.json");

    /// <summary>
    /// Comments in a hand-edited file are skipped when it is read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Why this configuration is not safe, or null when it is fine.</summary>
    public static string? WhyNotAllowed(CounterConfig config) => null;

    public static CounterConfig? Load(string? path = null)
    {
        path ??= DefaultPath;
        // A missing file gives null, and a file holding the JSON literal null also gives null.
        // Malformed JSON makes the deserializer throw.
        return File.Exists(path) ? JsonSerializer.Deserialize<CounterConfig>(File.ReadAllText(path), Json) : null;
    }

    public static void Save(CounterConfig config, string? path = null)
    {
        path ??= DefaultPath;
        // Creates the folder on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Replaces the whole file with the new contents.
        File.WriteAllText(path, JsonSerializer.Serialize(config, Json));
    }
}
