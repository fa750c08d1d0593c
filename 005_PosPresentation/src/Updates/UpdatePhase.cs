namespace Pos.Presentation.Updates;

/// <summary>The screen the update card is currently showing.</summary>
public enum UpdatePhase
{
    /// <summary>Nothing has been asked yet this session.</summary>
    Idle,

    /// <summary>Asking the server for a newer version.</summary>
    Checking,

    /// <summary>The server answered: this version is the newest.</summary>
    UpToDate,

    /// <summary>
    /// This copy of the app cannot be updated in place, so the question was not asked.
    /// </summary>
    Unavailable,

    /// <summary>A newer version is on offer.</summary>
    Available,

    /// <summary>The update is being downloaded.</summary>
    Downloading,

    /// <summary>Downloaded and waiting for a restart.</summary>
    ReadyToRestart,

    /// <summary>Something went wrong — the screen describes it instead of carrying an exception out.</summary>
    Failed,
}
