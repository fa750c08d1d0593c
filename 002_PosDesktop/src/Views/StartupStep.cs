/*
 * Names the startup screen's steps, numbered from 1 so that zero names none.
 */
namespace Pos.Desktop.Views;

/// <summary>
/// The steps the startup screen reports, in the order they happen.
/// </summary>
public enum StartupStep
{
	Initializing = 1,
	CheckingDatabase = 2,
	LoadingConfiguration = 3,
	PreparingWorkspace = 4,
	Ready = 5,
}
