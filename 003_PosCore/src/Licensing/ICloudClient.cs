/*
 * Declares every call the till makes to the licence service. Account sign-up and password steps
 * take only request data or an e-mail. Activation issues the device token, and the later calls
 * (renewal, sync, snapshot and backups) identify the PC by its device id and that token. Refusals
 * come back as a CloudResult rather than as exceptions. The move-code and backup methods have
 * default bodies that answer NoConnection, so an implementation that leaves them out makes them
 * look like an unreachable server.
 */
using Pos.Licensing;

namespace Pos.Core.Licensing;

/// <summary>
/// Talks to the cloud licence service. Abstract so activation, renewal and sync logic is
/// testable without a network. Implementations must not throw for rejected requests — those
/// come back as a <see cref="CloudResult{T}"/>; <see cref="CloudResult{T}.Offline"/> is set only
/// when the server couldn't be reached.
/// </summary>
public interface ICloudClient
{
    /// <summary>
    /// These account steps take no device id or token, because the PC has none until activation
    /// returns one.
    /// </summary>
    Task<CloudResult<bool>> RegisterAsync(RegisterRequest request, CancellationToken ct = default);
    Task<CloudResult<bool>> VerifyEmailAsync(VerifyEmailRequest request, CancellationToken ct = default);
    Task<CloudResult<bool>> ResendCodeAsync(string email, CancellationToken ct = default);
    Task<CloudResult<bool>> ForgotPasswordAsync(string email, CancellationToken ct = default);
    Task<CloudResult<bool>> ResetPasswordAsync(ResetPasswordRequest request,
        CancellationToken ct = default);
    /// <summary>
    /// The response carries the licence and device token that LicenceGuard.Activate stores.
    /// </summary>
    Task<CloudResult<ActivateResponse>> ActivateAsync(ActivateRequest request,
        CancellationToken ct = default);
    /// <summary>
    /// Uses the device id and token saved at activation. LicenceGuard.RenewAsync checks the
    /// returned licence and decides what to keep.
    /// </summary>
    Task<CloudResult<RenewResponse>> RenewAsync(string deviceId, string deviceToken,
        RenewRequest request, CancellationToken ct = default);
    /// <summary>
    /// Sync and snapshot calls identify the PC with the same device id and token as renewal.
    /// </summary>
    Task<CloudResult<SyncBatchResponse>> SyncBatchAsync(string deviceId, string deviceToken,
        SyncBatchRequest request, CancellationToken ct = default);
    Task<CloudResult<SnapshotPage>> SnapshotAsync(string deviceId, string deviceToken,
        long after, CancellationToken ct = default);

    /// <summary>Asks for the code that moves the backup copies to a replacement computer.</summary>
    Task<CloudResult<bool>> RequestMoveCodeAsync(MoveCodeRequest request,
        CancellationToken ct = default) => Task.FromResult(CloudResult<bool>.NoConnection());

    /// <summary>Send one day's copy.</summary>
    Task<CloudResult<BackupDay>> UploadBackupAsync(string deviceId, string deviceToken,
        DateOnly day, string file, string sha256, string schema, string appVersion,
        CancellationToken ct = default) => Task.FromResult(CloudResult<BackupDay>.NoConnection());

    /// <summary>The copies the cloud keeps for this PC.</summary>
    Task<CloudResult<BackupList>> BackupsAsync(string deviceId, string deviceToken,
        CancellationToken ct = default) => Task.FromResult(CloudResult<BackupList>.NoConnection());

    /// <summary>Get one day's copy into <paramref name="toFile"/>.</summary>
    Task<CloudResult<bool>> DownloadBackupAsync(string deviceId, string deviceToken,
        DateOnly day, string toFile, CancellationToken ct = default)
        => Task.FromResult(CloudResult<bool>.NoConnection());

    /// <summary>Tells the cloud this PC's sync starts again from the beginning.</summary>
    Task<CloudResult<bool>> ResetSyncAsync(string deviceId, string deviceToken,
        CancellationToken ct = default) => Task.FromResult(CloudResult<bool>.NoConnection());
}
