namespace Pos.Core.Licensing;

/// <summary>The banner the shell wears: has this PC's data survived the day? Up to date after a fresh upload;
/// Offline when the upload could not reach the cloud; Failed when the file would not upload; NotIncluded when
/// the licence leaves backup out; Busy while one is running.</summary>
public enum BackupState { UpToDate, Offline, Failed, NotIncluded, Busy }
