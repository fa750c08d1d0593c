using System;
using System.Collections.Generic;

namespace Pos.Licensing;

/// <summary>The backed-up days and when they were last synced.</summary>
public sealed record BackupList(IReadOnlyList<BackupDay> Days, DateTime? LastSyncUtc);
