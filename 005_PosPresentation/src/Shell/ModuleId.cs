/*
 * Names each sidebar screen. An IModule reports one of these through its Id.
 */
namespace Pos.Presentation.Shell;

public enum ModuleId
{
    Billing,
    Products,
    Inventory,
    Sales,
    Settings,
    Suppliers
}
