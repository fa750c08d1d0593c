/*
 * A stand-in for the cloud service, for local runs and tests only. These are its in-memory stores:
 * accounts with their pending codes, each device's sync records and each device's backup days
 * (the files themselves sit in a temp folder). Every failure is an ApiError {code, message}, the
 * body HttpCloudClient reads. Each store guards its state with one lock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pos.Licensing;

namespace CloudStub;

/// <summary>Shared replies and header reads.</summary>
internal static class Reply
{
    public static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: status);

    public static IResult Validation(string message) =>
        Error(StatusCodes.Status400BadRequest, ApiErrorCodes.Validation, message);

    /// <summary>The licence server's stand-in: never a licence, whatever was sent.</summary>
    public static IResult NoLicence() =>
        Error(StatusCodes.Status403Forbidden, "no_licence",
            "This is the local stand-in for the cloud service. It doesn't issue licences.");

    /// <summary>The device id, or null unless both device headers are there.</summary>
    public static string? DeviceOf(HttpRequest request)
    {
        var id = request.Headers["X-Pos-Device-Id"].ToString();
        var token = request.Headers["X-Pos-Device-Token"].ToString();
        return string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(token) ? null : id;
    }

    /// <summary>The day in a backup route, written yyyy-MM-dd as ApiRoutes.DailyBackupFor does.</summary>
    public static DateOnly? Day(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day) ? day : null;

    public static IResult BadDay() => Validation("The backup day must be written yyyy-MM-dd.");
}

/// <summary>The sign-in service's stand-in: accounts by normalised email.</summary>
internal sealed class Accounts
{
    private sealed class Account
    {
        public required RegisterRequest Details;
        public required string Password;
        public bool Verified;
        public string? VerifyCode;
        public string? ResetCode;
    }

    private readonly Dictionary<string, Account> _byEmail = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public IResult Register(RegisterRequest request)
    {
        var problem = AccountRules.Required(request.OwnerName, "owner's name")
            ?? AccountRules.Required(request.ShopName, "shop name")
            ?? AccountRules.Email(request.Email)
            ?? AccountRules.Password(request.Password);
        if (problem is not null) return Reply.Validation(problem);

        var email = AccountRules.Normalise(request.Email);
        lock (_gate)
        {
            if (_byEmail.TryGetValue(email, out var existing) && existing.Verified)
            {
                return Reply.Error(StatusCodes.Status409Conflict, ApiErrorCodes.EmailTaken,
                    "There is already an account with this email. Sign in instead.");
            }

            // A new account, or one that was never verified: its details are replaced.
            var account = new Account { Details = request, Password = request.Password };
            account.VerifyCode = NewCode(email);
            _byEmail[email] = account;
        }

        // True: a code is waiting, so the app goes on to the verify step.
        return Results.Ok(true);
    }

    public IResult Verify(VerifyEmailRequest request)
    {
        lock (_gate)
        {
            if (Find(request.Email) is not { VerifyCode: { } code } account || code != request.Code)
                return BadCode();
            account.Verified = true;
            account.VerifyCode = null;
        }
        return Results.Ok(true);
    }

    public IResult Resend(EmailRequest request)
    {
        if (AccountRules.Email(request.Email) is { } problem) return Reply.Validation(problem);
        lock (_gate)
        {
            // Only an unverified account has a code to send again; the answer is the same either way.
            if (Find(request.Email) is { Verified: false } account)
                account.VerifyCode = NewCode(AccountRules.Normalise(request.Email));
        }
        return Results.Ok(true);
    }

    public IResult Forgot(EmailRequest request)
    {
        if (AccountRules.Email(request.Email) is { } problem) return Reply.Validation(problem);
        lock (_gate)
        {
            // The same answer whether or not the email is known.
            if (Find(request.Email) is { } account)
                account.ResetCode = NewCode(AccountRules.Normalise(request.Email));
        }
        return Results.Ok(true);
    }

    public IResult Reset(ResetPasswordRequest request)
    {
        lock (_gate)
        {
            if (Find(request.Email) is not { ResetCode: { } code } account || code != request.Code)
                return BadCode();
            if (AccountRules.Password(request.NewPassword) is { } problem) return Reply.Validation(problem);
            account.Password = request.NewPassword;
            account.ResetCode = null;
            // The emailed code proves the address, as a verify would.
            account.Verified = true;
            account.VerifyCode = null;
        }
        return Results.Ok(true);
    }

    private Account? Find(string? email) =>
        email is not null && _byEmail.TryGetValue(AccountRules.Normalise(email), out var account)
            ? account : null;

    private static IResult BadCode() =>
        Reply.Error(StatusCodes.Status400BadRequest, ApiErrorCodes.BadCode,
            "That code isn't right. Check the email, or ask for a new code.");

    /// <summary>A fresh random code, written to stdout in place of the email.</summary>
    private static string NewCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        Console.WriteLine($"code for {email}: {code}");
        return code;
    }
}

/// <summary>Each device's sync records, in the order sent, with a sequence number each.</summary>
internal sealed class SyncStore
{
    public const int PageSize = 500;

    private sealed record Stored(long Seq, SyncRecord Record);

    private sealed class Device
    {
        public readonly List<Stored> Records = [];
        public long LastSeq;
        public DateTime? LastSyncUtc;
    }

    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public IResult Batch(string deviceId, SyncBatchRequest request)
    {
        if (request.Records is null) return Reply.Validation("The batch has no records list.");
        if (request.Records.Any(r => r is null || string.IsNullOrEmpty(r.Entity) || string.IsNullOrEmpty(r.Key)))
            return Reply.Validation("Every record needs an entity and a key.");

        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceId, out var device))
                _devices[deviceId] = device = new Device();
            foreach (var record in request.Records)
                device.Records.Add(new Stored(++device.LastSeq, record));
            device.LastSyncUtc = DateTime.UtcNow;
        }

        var acceptedUpTo = request.Records.Count == 0 ? 0 : request.Records.Max(r => r.OutboxId);
        return Results.Ok(new SyncBatchResponse(acceptedUpTo));
    }

    /// <summary>
    /// The latest record per entity and key, deleted ones (and ones sent without data) left out,
    /// ordered by sequence; one page after <paramref name="after"/>, NextAfter null on the last.
    /// </summary>
    public IResult Snapshot(string deviceId, long after)
    {
        List<Stored> live;
        lock (_gate)
        {
            var latest = new Dictionary<(string, string), Stored>();
            if (_devices.TryGetValue(deviceId, out var device))
            {
                foreach (var stored in device.Records)
                    latest[(stored.Record.Entity, stored.Record.Key)] = stored;
            }
            live = latest.Values
                .Where(s => s.Seq > after && !s.Record.Deleted
                    && s.Record.Data is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) })
                .OrderBy(s => s.Seq)
                .ToList();
        }

        var page = live.Take(PageSize)
            .Select(s => new SnapshotRecord(s.Seq, s.Record.Entity, s.Record.Key, s.Record.Data!.Value))
            .ToList();
        long? nextAfter = live.Count > PageSize ? page[^1].Seq : null;
        return Results.Ok(new SnapshotPage(page, nextAfter));
    }

    public IResult Reset(string deviceId)
    {
        lock (_gate) _devices.Remove(deviceId);
        return Results.Ok(true);
    }

    public DateTime? LastSyncUtc(string deviceId)
    {
        lock (_gate) return _devices.TryGetValue(deviceId, out var device) ? device.LastSyncUtc : null;
    }
}

/// <summary>Each device's backup days: the details in memory, the bytes in files under a temp folder.</summary>
internal sealed class BackupStore(string root)
{
    private readonly Dictionary<string, SortedDictionary<DateOnly, BackupDay>> _days = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public async Task<IResult> UploadAsync(string deviceId, DateOnly day, HttpRequest request, CancellationToken ct)
    {
        var file = PathFor(deviceId, day);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var part = file + "." + Guid.NewGuid().ToString("N") + ".part";
        long size;
        try
        {
            await using (var target = File.Create(part))
            {
                await request.Body.CopyToAsync(target, ct);
                size = target.Length;
            }
        }
        catch
        {
            File.Delete(part);
            throw;
        }

        var headers = request.Headers;
        var backup = new BackupDay(day, DateTime.UtcNow, size,
            headers["X-Pos-Backup-Sha256"].ToString(),
            headers["X-Pos-App-Version"].ToString(),
            headers["X-Pos-Backup-Schema"].ToString(),
            // The client sends no device name.
            string.Empty);

        lock (_gate)
        {
            File.Move(part, file, overwrite: true);
            if (!_days.TryGetValue(deviceId, out var days))
                _days[deviceId] = days = [];
            days[day] = backup;
        }
        return Results.Ok(backup);
    }

    /// <summary>This device's days, newest first.</summary>
    public IResult List(string deviceId, DateTime? lastSyncUtc)
    {
        List<BackupDay> days;
        lock (_gate)
        {
            days = _days.TryGetValue(deviceId, out var stored) ? stored.Values.Reverse().ToList() : [];
        }
        return Results.Ok(new BackupList(days, lastSyncUtc));
    }

    public IResult Download(string deviceId, DateOnly day)
    {
        lock (_gate)
        {
            if (!_days.TryGetValue(deviceId, out var days) || !days.ContainsKey(day))
            {
                return Reply.Error(StatusCodes.Status404NotFound, "not_found",
                    $"There is no backup for {day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.");
            }
            // Opened under the lock, so a new upload of the same day can't swap the file in between.
            var stream = new FileStream(PathFor(deviceId, day), FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 81920, FileOptions.Asynchronous);
            return Results.Stream(stream, "application/octet-stream");
        }
    }

    public void DeleteAll()
    {
        try
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>A device id is any text, so its folder is named by its hash.</summary>
    private string PathFor(string deviceId, DateOnly day) =>
        Path.Combine(root,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId))),
            day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".bak");
}
