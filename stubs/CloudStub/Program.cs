/*
 * A stand-in for the cloud service, for local runs and tests only. It answers exactly the routes
 * HttpCloudClient and AppUpdater call, keeps what it is sent in memory (backup files in a temp
 * folder) and forgets everything when it stops. It issues no licences, signs nothing and holds no
 * key: activation, renewal and move codes are always refused. The 6-digit codes the real service
 * would e-mail are written to stdout as "code for EMAIL: 123456".
 *
 * Start: dotnet run --project stubs/CloudStub -- --urls http://127.0.0.1:PORT
 * It refuses to start without --urls, so it never binds a default address.
 */
using CloudStub;
using Pos.Licensing;

if (!args.Any(a => a == "--urls" || a.StartsWith("--urls=", StringComparison.Ordinal)))
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/CloudStub -- --urls http://127.0.0.1:PORT");
    return 2;
}

var builder = WebApplication.CreateBuilder(args);
// No per-request log lines, so the code lines stand out; "Now listening on" still shows.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// Backup files can be larger than Kestrel's 30 MB default request limit.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
var app = builder.Build();

var accounts = new Accounts();
var sync = new SyncStore();
var backups = new BackupStore(Path.Combine(Path.GetTempPath(), $"pos-cloudstub-{Environment.ProcessId}"));
app.Lifetime.ApplicationStopped.Register(backups.DeleteAll);

// ── Accounts: no device headers ─────────────────────────────────────────────
app.MapPost("/api/accounts/register", (RegisterRequest request) => accounts.Register(request));
app.MapPost("/api/accounts/verify", (VerifyEmailRequest request) => accounts.Verify(request));
app.MapPost("/api/accounts/resend", (EmailRequest request) => accounts.Resend(request));
app.MapPost("/api/accounts/forgot", (EmailRequest request) => accounts.Forgot(request));
app.MapPost("/api/accounts/reset", (ResetPasswordRequest request) => accounts.Reset(request));

// ── Licence: always refused, whatever the body ───────────────────────────────
app.MapPost("/api/licence/activate", () => Reply.NoLicence());
app.MapPost("/api/licence/move-code", () => Reply.NoLicence());

// ── App updates: no minimum version (an empty MinimumVersion is "none" to AppUpdater) ──
app.MapGet("/api/app/update-policy", () => Results.Ok(new UpdatePolicyResponse("", "")));

// ── Device routes: both X-Pos-Device-Id and X-Pos-Device-Token, or 401 ──────
var device = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
    Reply.DeviceOf(context.HttpContext.Request) is null
        ? Reply.Error(StatusCodes.Status401Unauthorized, "unauthorized",
            "This PC isn't signed in to the cloud. Sign in as the owner again.")
        : await next(context));

device.MapPost("/licence/renew", () => Reply.NoLicence());

device.MapGet("/backups", (HttpRequest request) =>
{
    var id = Reply.DeviceOf(request)!;
    return backups.List(id, sync.LastSyncUtc(id));
});
device.MapPut("/backups/{day}", (string day, HttpRequest request, CancellationToken ct) =>
    Reply.Day(day) is { } date
        ? backups.UploadAsync(Reply.DeviceOf(request)!, date, request, ct)
        : Task.FromResult(Reply.BadDay()));
device.MapGet("/backups/{day}", (string day, HttpRequest request) =>
    Reply.Day(day) is { } date ? backups.Download(Reply.DeviceOf(request)!, date) : Reply.BadDay());

device.MapPost("/sync/batch", (SyncBatchRequest request, HttpRequest http) =>
    sync.Batch(Reply.DeviceOf(http)!, request));
device.MapGet("/sync/snapshot", (long? after, HttpRequest http) =>
    sync.Snapshot(Reply.DeviceOf(http)!, after ?? 0));
device.MapPost("/sync/reset", (HttpRequest http) => sync.Reset(Reply.DeviceOf(http)!));

app.Run();
return 0;
