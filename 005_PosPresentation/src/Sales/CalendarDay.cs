namespace Pos.Presentation.Sales;

/// <summary>A day cell. The page knows "today", nothing here does; <see cref="IsEnabled"/>
/// says whether the day can be picked.</summary>
public sealed record CalendarDay(
    DateOnly Date,
    string Label,
    bool InMonth,
    bool IsToday,
    bool IsSelected,
    bool IsEnabled,
    bool InRange = false);
