/*
 * Presents a priced return as credit toward another sale, labelled with its original bill number.
 */
namespace Pos.Core.Sales;

public sealed record ExchangeCredit(NewReturn Return)
{
    public decimal Amount => Return.Total;

    public string Label => $"Return from bill #{Return.BillNo}";
}
