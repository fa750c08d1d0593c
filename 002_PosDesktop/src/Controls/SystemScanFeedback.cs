/*
 * Plays a system sound for a scan: Asterisk when the sound is Added, and Hand for any other value.
 */
using System.ComponentModel;
using System.Media;
using Pos.Presentation.Billing;

namespace Pos.Desktop.Controls;

/// <summary>
/// Scan feedback through two system sounds Windows already ships, so no audio
/// asset has to be supplied.
/// </summary>
public sealed class SystemScanFeedback : IScanFeedback
{
	/// <summary>Playing must never throw: the scan already worked, and a machine
	/// without sound output simply stays silent.</summary>
	public void Play(ScanSound sound)
	{
		// Only the two exception types listed are swallowed; anything else still propagates.
		try
		{
			(sound == ScanSound.Added ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
		}
		catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
	}
}
