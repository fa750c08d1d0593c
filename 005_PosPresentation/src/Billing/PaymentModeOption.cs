using Pos.Core.Suppliers;

namespace Pos.Presentation.Billing;

/// <summary>A payment mode offered for a bill, with the name it is shown under.</summary>
public sealed record PaymentModeOption(PaymentMethod Method, string Name);
