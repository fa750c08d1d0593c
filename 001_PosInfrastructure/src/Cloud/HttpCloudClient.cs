/*
 * Sends the app's calls to its cloud service: account setup and recovery, licence activation,
 * renewal and moves, sync, and daily backups. Most public methods name a route and hand off to the
 * instance SendAsync, which builds a fresh request and passes it to the static SendAsync. That
 * method adds the device headers, sends, and maps the reply to a CloudResult, with non-success
 * replies going through FailureAsync. Backup upload and download build their own requests and use
 * the transfer client.
 */
namespace Pos.Infrastructure.Cloud;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Pos.Core.Licensing;
using Pos.Licensing;

/// <summary>
/// The cloud, over HTTPS. One per process, kept alive for its whole life.
///
/// Every call is bounded and fails <em>quietly</em>: a timeout, a DNS miss, a
/// connection refusal and a bad certificate all come back the same way — as
/// "no connection". The caller decides what that's worth (almost always:
/// carry on and try again later).
/// </summary>
public sealed class HttpCloudClient : ICloudClient
{
    /// <summary>
    /// One set of options for the whole process: the web defaults (camelCase
    /// names, case-insensitive reads).
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Carries backup bodies. When the constructor gets no second client, this is the same instance
    /// as _httpClient, so both calls then share one timeout.
    /// </summary>
    private readonly HttpClient _transfer;

    public HttpCloudClient(HttpClient http, HttpClient? transfer = null)
    {
        _httpClient = http;
        // This class never disposes either client.
        _transfer = transfer ?? _httpClient;
    }

    /// <summary>
    /// Built once, at the edge. The hard timeout ceiling lives here (20 s);
    /// the caller then picks a shorter <see cref="CancellationToken"/> per call
    /// to suit where it's asked — a click that waits, or a sync that must not.
    /// </summary>
    public static HttpCloudClient Create() => new(new HttpClient
    {
        BaseAddress = new Uri(CloudConfig.BaseUrl),
        Timeout = TimeSpan.FromSeconds(20),
    }, new HttpClient
    {
        BaseAddress = new Uri(CloudConfig.BaseUrl),
        // Backups up / down stream larger bodies and old links can be slow. A
        // 20 s cap would cut a valid big-file transfer that was still
        // progressing, so this client gets a generous ceiling.
        Timeout = TimeSpan.FromMinutes(30),
    });

    // ── Daily backups ─────────────────────────────────────────────────────

    /// <summary>
    /// PUTs the backup file's raw bytes for the given day, with its hash,
    /// schema and app version in headers.
    /// </summary>
    public async Task<CloudResult<BackupDay>> UploadBackupAsync(
        string deviceId, string deviceToken, DateOnly day, string file,
        string sha256, string schema, string appVersion,
        CancellationToken ct = default)
    {
        // The file is opened for async reads with FileShare.Read, so other readers can still open
        // it. It stays open until the request is sent, because the body streams straight from it
        // and is never loaded into memory.
        await using var stream = new FileStream(
            file, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
        // DailyBackupFor(day) gives the per-day route. The download uses the same route with GET.
        using var request = new HttpRequestMessage(
            HttpMethod.Put, ApiRoutes.DailyBackupFor(day));
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Headers.Add("X-Pos-Backup-Sha256", sha256);
        request.Headers.Add("X-Pos-Backup-Schema", schema);
        request.Headers.Add("X-Pos-App-Version", appVersion);

        // The device credentials are added inside the static SendAsync. The BackupDay reply is
        // read as JSON, like any other call.
        return await SendAsync<BackupDay>(_transfer, request, deviceId, deviceToken, ct);
    }

    // Asks for a code to move the licence to another computer. It goes with
    // the *account* (email + password), not with this device's credentials.
    public Task<CloudResult<bool>> RequestMoveCodeAsync(
        MoveCodeRequest request, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "/api/licence/move-code", request, null, null, ct);

    /// <summary>What backups the owner has on the cloud.</summary>
    public Task<CloudResult<BackupList>> BackupsAsync(
        string deviceId, string deviceToken, CancellationToken ct = default) =>
        SendAsync<BackupList>(HttpMethod.Get, "/api/backups", null, deviceId, deviceToken, ct);

    /// <summary>
    /// Streams the named backup to <paramref name="toFile"/> via a <c>.part</c>.
    /// Isn't a plain <see cref="SendAsync"/> body (no buffer).
    /// </summary>
    public async Task<CloudResult<bool>> DownloadBackupAsync(
        string deviceId, string deviceToken, DateOnly day, string toFile,
        CancellationToken ct = default)
    {
        // This request is built here rather than through SendAsync because the body must be copied
        // to disk as it arrives, not deserialized.
        using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.DailyBackupFor(day));
        // The credentials are added by hand, since the static SendAsync, which normally adds them,
        // isn't used on this path.
        request.Headers.Add("X-Pos-Device-Id", deviceId);
        request.Headers.Add("X-Pos-Device-Token", deviceToken);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive and leaves the body
            // unread. CopyToAsync below then streams it in chunks.
            response = await _transfer.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException)
        {
            return CloudResult<bool>.NoConnection();
        }

        using (response)
        {
            // A failing status leaves toFile untouched. FailureAsync reads the error body from the
            // unbuffered stream.
            if (!response.IsSuccessStatusCode)
            {
                return await FailureAsync<bool>(response, ct);
            }

            try
            {
                // The target is replaced only once the whole download has
                // arrived, so a partial one never lands on top of a good backup.
                var part = toFile + ".part";
                await using (var file = File.Create(part))
                {
                    await response.Content.CopyToAsync(file, ct);
                }

                // overwrite: true replaces any file already at toFile in one move. Without it,
                // File.Move would throw IOException, and the catch would report that as no
                // connection.
                File.Move(part, toFile, overwrite: true);
                return CloudResult<bool>.Ok(true);
            }
            catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException or IOException)
            {
                // A half-written part is left for the next try to overwrite.
                return CloudResult<bool>.NoConnection();
            }
        }
    }

    public Task<CloudResult<bool>> ResetSyncAsync(
        string deviceId, string deviceToken, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "/api/sync/reset", null, deviceId, deviceToken, ct);

    // ── Account & activation ───────────────────────────────────────────────

    public Task<CloudResult<bool>> RegisterAsync(
        RegisterRequest request, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "/api/accounts/register", request, null, null, ct);

    /// <summary>
    /// No device headers are sent here, because deviceId and token are null, and the static
    /// SendAsync adds the headers only when both are present.
    /// </summary>
    public Task<CloudResult<bool>> VerifyEmailAsync(
        VerifyEmailRequest request, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "/api/accounts/verify", request, null, null, ct);

    /// <summary>
    /// The bare email is wrapped in EmailRequest so it is sent as a JSON object rather than a
    /// string.
    /// </summary>
    public Task<CloudResult<bool>> ResendCodeAsync(
        string email, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "/api/accounts/resend",
            new EmailRequest(email), null, null, ct);

    public Task<CloudResult<bool>> ForgotPasswordAsync(
        string email, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "/api/accounts/forgot",
            new EmailRequest(email), null, null, ct);

    public Task<CloudResult<bool>> ResetPasswordAsync(
        ResetPasswordRequest request, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "/api/accounts/reset", request, null, null, ct);

    public Task<CloudResult<ActivateResponse>> ActivateAsync(
        ActivateRequest request, CancellationToken ct = default) =>
        SendAsync<ActivateResponse>(HttpMethod.Post, "/api/licence/activate",
            request, null, null, ct);

    /// <summary>
    /// Unlike activation, renewal sends the device headers as well as a body.
    /// </summary>
    public Task<CloudResult<RenewResponse>> RenewAsync(
        string deviceId, string deviceToken, RenewRequest request,
        CancellationToken ct = default) =>
        SendAsync<RenewResponse>(HttpMethod.Post, "/api/licence/renew",
            request, deviceId, deviceToken, ct);

    // ── Sync ───────────────────────────────────────────────────────────────

    public Task<CloudResult<SyncBatchResponse>> SyncBatchAsync(
        string deviceId, string deviceToken, SyncBatchRequest request,
        CancellationToken ct = default) =>
        SendAsync<SyncBatchResponse>(HttpMethod.Post, "/api/sync/batch",
            request, deviceId, deviceToken, ct);

    /// <summary>
    /// after goes into the query as a plain long. For example, after = 1200 gives
    /// /api/sync/snapshot?after=1200.
    /// </summary>
    public Task<CloudResult<SnapshotPage>> SnapshotAsync(
        string deviceId, string deviceToken, long after,
        CancellationToken ct = default) =>
        SendAsync<SnapshotPage>(HttpMethod.Get,
            $"/api/sync/snapshot?after={after}", null, deviceId, deviceToken, ct);

    // ── The wire ──────────────────────────────────────────────────────────

    /// <summary>
    /// Serializes the JSON body and sends it. Takes the <em>method and url</em>
    /// rather than a built <see cref="HttpRequestMessage"/>, because a
    /// <c>HttpRequestMessage</c> can be sent <strong>only once</strong> — and
    /// retrying (or two call sites sharing one) would otherwise blow up.
    /// </summary>
    private async Task<CloudResult<T>> SendAsync<T>(
        HttpMethod method, string url, object? body,
        string? deviceId, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
        {
            // Serializing by body.GetType() keeps every property of the runtime type, and the
            // shared web options give camelCase names.
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }

        // JSON calls always use _httpClient and its 20 s ceiling. The caller's token can end them
        // sooner.
        return await SendAsync<T>(_httpClient, request, deviceId, token, ct);
    }

    /// <summary>Sends one built request — used for raw streams and small JSON.</summary>
    private static async Task<CloudResult<T>> SendAsync<T>(
        HttpClient client, HttpRequestMessage request,
        string? deviceId, string? token, CancellationToken ct)
    {
        // Both values must be non-null for either header to be added. A call with only one of them
        // goes out without credentials.
        if (deviceId is not null && token is not null)
        {
            request.Headers.Add("X-Pos-Device-Id", deviceId);
            request.Headers.Add("X-Pos-Device-Token", token);
        }

        HttpResponseMessage response;
        try
        {
            // The default completion option buffers the whole body before returning, so the reads
            // below work on content already in memory.
            response = await client.SendAsync(request, ct);
        }
        catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException or IOException)
        {
            // A timeout cancels the token (ours or the client's) -> TaskCanceledException.
            return CloudResult<T>.NoConnection();
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                // For the bool calls, the body itself must be a JSON boolean. A JSON null body
                // still comes back as Ok(null).
                var value = await response.Content.ReadFromJsonAsync<T>(Json, ct);
                return CloudResult<T>.Ok(value);
            }

            return await FailureAsync<T>(response, ct);
        }
    }

    /// <summary>
    /// A non-success response. The server almost always explains itself with a
    /// <c>{ error, code }</c> body; when it doesn't (a proxy, a 502), we fall
    /// back to a plain line that doesn't blame the customer.
    /// </summary>
    private static async Task<CloudResult<T>> FailureAsync<T>(
        HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct);
            // A JSON null body gives a null error here and falls through to the status-based
            // message.
            if (error is not null)
                return CloudResult<T>.Fail(error.Message, error.Code);
        }
        catch (Exception caught) when (caught is JsonException or NotSupportedException)
        {
            // Fall through — an error page isn't JSON, and that's fine.
        }

        // 429 gets its own wording and the too_many code, so callers can match on it. Every other
        // status, such as 502, gives the generic line with its number, "(502)".
        return response.StatusCode == HttpStatusCode.TooManyRequests
            ? CloudResult<T>.Fail(
                "Too many tries. Wait a few minutes, then try again.", "too_many")
            : CloudResult<T>.Fail(
                $"The server couldn't do that just now ({(int)response.StatusCode}). "
                + "Try again in a few minutes.");
    }
}
