/*
 * Exercises PeriodFilter with a fixed clock function. Presets set the span of days, and calendar
 * clicks pick one or two days. Changed fires whenever the chosen span changes, and the 42 calendar
 * cells reflect the selection.
 */
using Pos.Core.Sales;
using Pos.Presentation.Sales;
using Xunit;

namespace Pos.Tests.Presentation;

public class PeriodFilterTests
{
    private static readonly DateOnly Today = new(2026, 3, 12);

    private static DateOnly Mar(int day) => new(2026, 3, day);

    [Theory]
    [InlineData(SalesRange.Today, "2026-03-12", "2026-03-12", "Today")]
    [InlineData(SalesRange.Yesterday, "2026-03-11", "2026-03-11", "Yesterday")]
    [InlineData(SalesRange.Last7Days, "2026-03-06", "2026-03-12", "Last 7 days")]
    [InlineData(SalesRange.Last30Days, "2026-02-11", "2026-03-12", "Last 30 days")]
    [InlineData(SalesRange.All, "0001-01-01", "9999-12-31", "All dates")]
    public async Task A_preset_covers_its_days_and_drops_picked_dates(SalesRange range, string from, string to, string name)
    {
        // Starting from Day with picked From and To shows that choosing a preset clears the picked
        // dates.
        var filter = new PeriodFilter(() => Today, SalesRange.Day) { From = Mar(2), To = Mar(4) };
        var changes = 0;
        filter.Changed += () => { changes++; return Task.CompletedTask; };

        await filter.ChooseRangeCommand.ExecuteAsync(range);

        // Spans include today: Last 7 days starts six days back and Last 30 days starts 29 days
        // back, while All covers the whole DateOnly range.
        Assert.Equal((DateOnly.Parse(from), DateOnly.Parse(to)), filter.Days);
        Assert.Equal(name, filter.Name);
        Assert.Null(filter.From);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Two_calendar_clicks_pick_a_span_in_either_order()
    {
        var filter = new PeriodFilter(() => Today);
        var changes = 0;
        filter.Changed += () => { changes++; return Task.CompletedTask; };
        filter.ToggleDatePickerCommand.Execute(null);
        CalendarDay Cell(DateOnly d) => filter.CalendarDays.Single(c => c.Date == d);

        // A day after today is refused without raising Changed.
        await filter.ChooseDayCommand.ExecuteAsync(Cell(Mar(13)));     // after today: ignored
        Assert.Equal(0, changes);

        // The first click selects a single day and keeps the picker open for a second click.
        await filter.ChooseDayCommand.ExecuteAsync(Cell(Mar(9)));
        Assert.Equal((Mar(9), Mar(9)), filter.Days);
        Assert.Equal("Mon 9 Mar", filter.DayLabel);
        Assert.True(filter.IsDatePickerOpen);

        // A second click on an earlier day still gives an ordered span. It also closes the picker
        // and raises Changed a second time.
        await filter.ChooseDayCommand.ExecuteAsync(Cell(Mar(3)));
        Assert.Equal((Mar(3), Mar(9)), filter.Days);
        Assert.Equal("from 3 Mar to 9 Mar", filter.Words);
        Assert.False(filter.IsDatePickerOpen);
        Assert.Equal(2, changes);

        var cells = filter.CalendarDays;
        // The grid is six weeks starting on a Monday. Only the two end days are marked selected,
        // and the five days strictly between them are InRange.
        Assert.Equal(42, cells.Count);
        Assert.Equal(DayOfWeek.Monday, cells[0].Date.DayOfWeek);
        Assert.Equal([Mar(3), Mar(9)], cells.Where(c => c.IsSelected).Select(c => c.Date));
        Assert.Equal(5, cells.Count(c => c.InRange));
        Assert.False(Cell(Mar(13)).IsEnabled);
    }
}
