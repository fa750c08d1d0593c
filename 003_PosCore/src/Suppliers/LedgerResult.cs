/*
 * Models a supplier ledger write's outcome as a closed set of three cases: a saved entry,
 * validation errors keyed by payment field, or one refusal message.
 */
using System.Collections.Generic;

namespace Pos.Core.Suppliers;

/// <summary>
/// Результат единой команды записи в журнал взаиморасчётов с поставщиком.
/// Discriminated union: вызывающий код обязан обработать каждый вариант.
/// </summary>
public abstract record LedgerResult
{
    /// <summary>
    /// The private constructor lets only the nested sealed records derive, so Saved, Invalid and
    /// Refused are the only possible results.
    /// </summary>
    private LedgerResult() { }

    /// <summary>Операция проведена, получившаяся запись журнала.</summary>
    public sealed record Saved(SupplierLedgerEntry Entry) : LedgerResult;

    /// <summary>Входные данные отвергнуты правилом управления.</summary>
    public sealed record Invalid(IReadOnlyDictionary<PaymentField, string> Errors) : LedgerResult;

    /// <summary>Операция отвергнута без проверки полей (ошибка провайдера и т.п.).</summary>
    public sealed record Refused(string Message) : LedgerResult;
}
