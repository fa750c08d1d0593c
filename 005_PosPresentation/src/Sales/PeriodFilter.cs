/*
 * Holds the date period for a sales report and turns it into button text, a short range name,
 * empty-list wording and a month calendar. Preset ranges come in through ChooseRangeAsync, which
 * clears any calendar dates. Calendar picks come in through ChooseDayAsync, which works in two
 * clicks: the first sets a single day and the second sets the end of a span. Both commands update
 * Range, From and To first and then await Changed, so listeners read the new Days. "Today" is
 * asked for on every read, so a long-lived filter follows the date as it changes.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Sales;

namespace Pos.Presentation.Sales;

public sealed partial class PeriodFilter : ObservableObject
{
    /// <summary>
    /// Fixed culture, so day and month names read the same whatever the machine's settings are.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    private readonly Func<DateOnly> _today;
    /// <summary>
    /// True between the first and second calendar click. It is a plain field with no notification,
    /// so code that changes it raises PickHint by hand.
    /// </summary>
    private bool _pickingLast;

    /// <summary>
    /// Each change re-raises the derived text properties listed here, so bound labels refresh
    /// without extra calls.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DayLabel), nameof(IsDayChosen), nameof(Name), nameof(Words))]
    private SalesRange _range;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DayLabel), nameof(Name), nameof(Words))]
    private DateOnly? _from;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DayLabel), nameof(Name), nameof(Words))]
    private DateOnly? _to;

    public PeriodFilter(
        Func<DateOnly> today,
        SalesRange start = SalesRange.Today,
        bool allowAll = false)
    {
        _today = today;
        // Backing fields are set directly so that no change notifications fire during
        // construction.
        _range = start;
        AllowAll = allowAll;
        _calendarMonth = FirstOfMonth(today());
    }

    /// <summary>Fires when the dates change, so anything showing them can redo.</summary>
    public event Func<Task>? Changed;

    public bool AllowAll { get; }

    private DateOnly Today => _today();

    /// <summary>Whether the dates come from the calendar.</summary>
    public bool IsDayChosen => Range == SalesRange.Day;

    /// <summary>The two dates this picks over.</summary>
    public (DateOnly, DateOnly) Days => SalesRanges.Days(Range, Today, From, To);

    /// <summary>The name shown in the button.</summary>
    public string DayLabel => Range == SalesRange.Day && From is not null
        ? ChosenText
        : "Choose dates";

    /// <summary>The chosen dates as short numbers.</summary>
    private string ChosenText
    {
        get
        {
            var (first, last) = Days;
            // One day reads like "Tue 4 Mar"; a span reads like "3 Mar – 9 Mar".
            return first == last
                ? first.ToString("ddd d MMM", Display)
                : first.ToString("d MMM", Display) + " – " + last.ToString("d MMM", Display);
        }
    }

    // ------- what the grey words say -------

    /// <summary>A short name for the range.</summary>
    public string Name => Range switch
    {
        SalesRange.Yesterday => "Yesterday",
        SalesRange.Last7Days      => "Last 7 days",
        SalesRange.Day       => From is not null ? ChosenText : "Today",
        SalesRange.Last30Days     => "Last 30 days",
        SalesRange.All       => "All dates",
        _                    => "Today",
    };

    /// <summary>The words an empty message speaks from.</summary>
    public string Words => Range switch
    {
        SalesRange.Yesterday => "yesterday",
        SalesRange.Last7Days      => "in the last 7 days",
        SalesRange.Day       => From is not null && Days.Item1 == Days.Item2
            ? "on " + Days.Item1.ToString("ddd d MMM", Display)
            : From is not null
                ? "from " + Days.Item1.ToString("d MMM", Display)
                + " to " + Days.Item2.ToString("d MMM", Display)
                : "today",
        SalesRange.Last30Days     => "in the last 30 days",
        SalesRange.All       => "on any date",
        _                    => "today",
    };

    // ------- the calendar -------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickHint))]
    private bool _isDatePickerOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CalendarTitle), nameof(CalendarDays), nameof(CanGoToNextMonth))]
    private DateOnly _calendarMonth;

    public string CalendarTitle => CalendarMonth.ToString("MMMM yyyy", Display);

    /// <summary>
    /// The forward arrow works only while the shown month is before the current one.
    /// </summary>
    public bool CanGoToNextMonth => CalendarMonth < FirstOfMonth(Today);

    public string PickHint => _pickingLast
        ? "Now click the last day, or close for one day."
        : "Click a day. Click a second day for from–to.";

    public IReadOnlyList<CalendarDay> CalendarDays
    {
        get
        {
            // The table shows 42 days in rows from Monday. A month rarely
            // starts on Monday, so the first cells belong to the month just
            // behind it.
            int back = ((int)CalendarMonth.DayOfWeek + 6) % 7;
            // Sunday is 0 in DayOfWeek, so adding 6 and taking modulo 7 counts days back to
            // Monday. A month starting on Wednesday (3) gives back = 2.
            DateOnly start = CalendarMonth.AddDays(-back);

            (DateOnly, DateOnly)? chosen = Range == SalesRange.Day && From is not null
                ? Days
                : null;

            // 42 cells make six full weeks, which always covers the whole month. A new list is
            // built on every read.
            return Enumerable.Range(0, 42).Select(i =>
            {
                DateOnly d = start.AddDays(i);
                // Both ends of the chosen span are marked picked; only days strictly between them
                // are in between, so a single day has none.
                return new CalendarDay(
                    Date: d,
                    Label: d.Day.ToString(Display),
                    InMonth: d.Month == CalendarMonth.Month,
                    IsToday: d == Today,
                    IsSelected: chosen is { } s && (d == s.Item1 || d == s.Item2),
                    IsEnabled: d <= Today,
                    InRange: chosen is { } s2 && d > s2.Item1 && d < s2.Item2);
            }).ToList();
        }
    }

    // ------- choosing -------

    [RelayCommand]
    private async Task ChooseRangeAsync(SalesRange range)
    {
        // Preset ranges drop any calendar dates and an unfinished two-click pick.
        IsDatePickerOpen = false;
        _pickingLast = false;
        Range = range;
        From = null;
        To = null;
        await RaiseChangedAsync();
    }

    [RelayCommand]
    private void ToggleDatePicker()
    {
        // The calendar opens on the month of the chosen first day, or on today's month.
        DateOnly on = Range == SalesRange.Day && From is { } f
            ? f
            : Today;
        CalendarMonth = FirstOfMonth(on);
        _pickingLast = false;
        IsDatePickerOpen = !IsDatePickerOpen;
        OnPropertyChanged(nameof(PickHint));
    }

    [RelayCommand]
    private void ShowMonth(int by)
    {
        // by may be negative; by = -1 from 1 March gives 1 February.
        DateOnly next = CalendarMonth.AddMonths(by);
        // Go back as far as you like; nothing in the future to look at.
        if (next <= FirstOfMonth(Today))
        {
            CalendarMonth = next;
        }
    }

    [RelayCommand]
    private async Task ChooseDayAsync(CalendarDay day)
    {
        // Days after today are shown but ignored.
        if (!day.IsEnabled)
        {
            return;
        }

        // A first click sets From and To to the same day, so a single day takes effect at once.
        // Clicking 3 then 9 gives From 3 and To 9 and closes the calendar.
        if (!_pickingLast || From is null)
        {
            Range = SalesRange.Day;
            From = day.Date;
            To = day.Date;
            _pickingLast = true;
        }
        else
        {
            To = day.Date;
            _pickingLast = false;
            IsDatePickerOpen = false;
        }

        // From and To do not notify CalendarDays, so the marks are refreshed here.
        OnPropertyChanged(nameof(CalendarDays));
        OnPropertyChanged(nameof(PickHint));
        await RaiseChangedAsync();
    }

    /// <summary>
    /// Closing keeps whatever is already chosen and fires no Changed.
    /// </summary>
    public void ClosePicker()
    {
        _pickingLast = false;
        IsDatePickerOpen = false;
    }

    private async Task RaiseChangedAsync()
    {
        // With no listener, the change passes silently.
        if (Changed is not null)
        {
            await Changed();
        }
    }

    /// <summary>
    /// 17 May gives 1 May.
    /// </summary>
    private static DateOnly FirstOfMonth(DateOnly d) => new(d.Year, d.Month, 1);
}
