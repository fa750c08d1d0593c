/*
 * Preset periods that the sales list and totals filter by.
 */
namespace Pos.Core.Sales;

public enum SalesRange { Today, Yesterday, Last7Days, Day, Last30Days, All }
