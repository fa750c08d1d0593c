namespace Pos.Presentation.Suppliers;

public sealed partial class SuppliersViewModel
{
}
