/*
 * Lets a view take barcode reads that are routed to it.
 */
namespace Pos.Presentation.Shell;

/// <summary>Implemented by whatever in a view is willing to consume a barcode-scanner read.</summary>
public interface IScanTarget
{
    void OnScanned(string code);
}
