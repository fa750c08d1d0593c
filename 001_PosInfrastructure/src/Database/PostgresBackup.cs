/*
 * Makes a custom-format pg_dump of the database named in a connection string into a given folder
 * and returns the dump's path. CreateAsync reads host, port, user, password and database from the
 * connection string and finds the executable through FindTool. It passes the password in the
 * child's environment instead of on its command line. FindTool tries an explicit folder, then the
 * newest numbered version under the Program Files PostgreSQL folder, then every PATH entry. A
 * failed, missing or empty dump is deleted and reported by throwing.
 */
using System.Diagnostics;
using System.Globalization;
using Npgsql;

namespace Pos.Infrastructure.Database;

public static class PostgresBackup
{
    public static async Task<string> CreateAsync(string connectionString, string folder,
        string label, string? pgBinFolder, CancellationToken ct = default)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        var exe = FindTool("pg_dump", pgBinFolder)
            ?? throw new InvalidOperationException("pg_dump was not found. Install PostgreSQL " +
                "client tools or set pgBinFolder in counter.json.");
        Directory.CreateDirectory(folder);

        // The name is database, local time to the second, then the label, for example
        // "pos-yyyyMMdd-HHmmss-before-upgrade.dump" for database pos and label upgrade.
        var file = Path.Combine(folder,
            $"{builder.Database}-{DateTime.Now:yyyyMMdd-HHmmss}-before-{label}.dump");
        var startInfo = new ProcessStartInfo(exe)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardError  = true,
            RedirectStandardOutput = true
        };
        // ArgumentList passes each item as its own argument, so paths or names with spaces need no
        // quoting. The database name comes last as pg_dump's positional argument.
        foreach (var argument in new[]
        {
            "--format=custom", "--no-password",
            "--host", builder.Host,
            "--port", builder.Port.ToString(CultureInfo.InvariantCulture),
            "--username", builder.Username,
            "--file", file, builder.Database
        }) startInfo.ArgumentList.Add(argument!);
        // Because --no-password is set, pg_dump fails instead of waiting at a prompt if this
        // password is not accepted.
        startInfo.Environment["PGPASSWORD"] = builder.Password ?? string.Empty;

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(
            "pg_dump could not start.");
        // Drain stderr while the dump runs so a full pipe cannot deadlock the child.
        var stderr = process.StandardError.ReadToEndAsync(ct);
        // Cancels when the caller's token fires or after 10 minutes. Either case lands in the
        // catch below, which kills the whole process tree.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            TryDelete(file);
            throw new InvalidOperationException("pg_dump did not finish within 10 minutes.");
        }
        var error = (await stderr).Trim();
        // Exit code 0 alone is not enough: the dump file must also exist and be non-empty before
        // its path is returned.
        if (process.ExitCode != 0 || !File.Exists(file) || new FileInfo(file).Length == 0)
        {
            TryDelete(file);
            throw new InvalidOperationException($"pg_dump failed (exit code {process.ExitCode}). {error}");
        }
        return file;
    }

    /// <summary>
    /// When pgBinFolder is given, only that folder is checked and null comes back if the tool is
    /// not there. There is no fallback to the default install or PATH.
    /// </summary>
    public static string? FindTool(string name, string? pgBinFolder)
    {
        var exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        if (!string.IsNullOrWhiteSpace(pgBinFolder))
        {
            var path = Path.Combine(pgBinFolder, exe);
            return File.Exists(path) ? path : null;
        }

        // Default install layout, newest major version first.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL");
        if (Directory.Exists(root))
        {
            // Subfolders whose names are not integers get -1 and sort last. For example, with
            // "16", "15" and "data", 16\bin is checked first.
            var candidate = Directory.GetDirectories(root)
                .Select(d => (Path: d, Major: int.TryParse(Path.GetFileName(d), out var n) ? n : -1))
                .OrderByDescending(d => d.Major)
                .Select(d => Path.Combine(d.Path, "bin", exe))
                .FirstOrDefault(File.Exists);
            if (candidate != null) return candidate;
        }

        // If PATH is unset this is an empty sequence, and the method returns null.
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Path.Combine(p, exe))
            .FirstOrDefault(File.Exists);
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { /* best effort cleanup */ }
    }
}
