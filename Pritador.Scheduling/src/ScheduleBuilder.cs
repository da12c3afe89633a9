using System;
using System.Linq;
using Pritador.Scheduling.Models;

namespace Pritador.Scheduling;

public class ScheduleBuilder
{
    /// <summary>
    /// Left null unless Year is called; Build passes the null through and the cron visitor then
    /// omits the year field.
    /// </summary>
    protected ScheduleItem? _year;

    protected ScheduleItem _seconds = new Schedule.AllItem();

    protected ScheduleItem _minute = new Schedule.AllItem();

    protected ScheduleItem _hour = new Schedule.AllItem();

    protected ScheduleItem _dayOfMonth = new Schedule.UnspecifiedItem();

    protected ScheduleItem _month = new Schedule.AllItem();

    protected ScheduleItem _dayOfWeek = new Schedule.AllItem();
    /// <summary>
    /// ItemBuilder has no fields, so one instance serves every callback.
    /// </summary>
    private readonly ItemBuilder _builder = new();
    /// <summary>
    /// Private so instances come from Create or the copy constructor.
    /// </summary>
    private ScheduleBuilder()
    {

    }

    /// <summary>
    /// Copies the field references, so both builders share the same item objects; later setter
    /// calls on either replace only its own fields.
    /// </summary>
    public ScheduleBuilder(ScheduleBuilder scheduleBuilder)
    {
        _seconds = scheduleBuilder._seconds;
        _minute = scheduleBuilder._minute;
        _hour = scheduleBuilder._hour;
        _dayOfMonth = scheduleBuilder._dayOfMonth;
        _month = scheduleBuilder._month;
        _dayOfWeek = scheduleBuilder._dayOfWeek;
        _year = scheduleBuilder._year;
    }

    public static ScheduleBuilder Create()
    {
        return new ScheduleBuilder();
    }

    /// <summary>
    /// Each int overload is shorthand for the callback form with a single ValueItem, e.g.
    /// Seconds(30) stores value 30.
    /// </summary>
    public ScheduleBuilder Seconds(int value) => Seconds(x => x.Value(value));

    public ScheduleBuilder Seconds(Func<IItemBuilder, ScheduleItem> func)
    {
        _seconds = func(_builder);
        return this;
    }

    public ScheduleBuilder Minutes(int value) => Minutes(x => x.Value(value));

    public ScheduleBuilder Minutes(Func<IItemBuilder, ScheduleItem> func)
    {
        _minute = func(_builder);
        return this;
    }

    public ScheduleBuilder Hour(int value) => Hour(x => x.Value(value));

    public ScheduleBuilder Hour(Func<IItemBuilder, ScheduleItem> func)
    {
        _hour = func(_builder);
        return this;
    }

    public ScheduleBuilder DayOfMonth(int value) => DayOfMonth(x => x.Value(value));

    public ScheduleBuilder DayOfMonth(Func<IDayOfMonthBuilder, ScheduleItem> func)
    {
        // Day of week is reset to "?" before the callback runs, so DayOfMonth(1) after
        // DayOfWeek(2) leaves day of week as "?".
        _dayOfWeek = new Schedule.UnspecifiedItem();
        _dayOfMonth = func(_builder);
        return this;
    }

    public ScheduleBuilder Month(int value) => Month(x => x.Value(value));

    public ScheduleBuilder Month(Func<IItemBuilder, ScheduleItem> func)
    {
        _month = func(_builder);
        return this;
    }

    public ScheduleBuilder DayOfWeek(int value) => DayOfWeek(x => x.Value(value));

    public ScheduleBuilder DayOfWeek(Func<IDayOfWeekBuilder, ScheduleItem> func)
    {
        // Mirror of DayOfMonth: day of month becomes "?", so the call made last decides which of
        // the two fields holds a real value.
        _dayOfMonth = new Schedule.UnspecifiedItem();
        _dayOfWeek = func(_builder);
        return this;
    }

    public ScheduleBuilder Year(int value) => Year(x => x.Value(value));

    public ScheduleBuilder Year(Func<IItemBuilder, ScheduleItem> func)
    {
        _year = func(_builder);
        return this;
    }

    /// <summary>
    /// Each call creates a new Schedule from the current fields, so the builder can keep being
    /// changed and built again; the item objects are shared between the results.
    /// </summary>
    public Schedule Build()
    {
        return new Schedule
        {
            Seconds = _seconds,
            Minute = _minute,
            Hour = _hour,
            DayOfMonth = _dayOfMonth,
            Month = _month,
            DayOfWeek = _dayOfWeek,
            Year = _year
        };
    }

    public class ItemBuilder : IDayOfMonthBuilder, IItemBuilder, IDayOfWeekBuilder
    {
        public ScheduleItem All()
        {
            return new Schedule.AllItem();
        }

        public ScheduleItem Interval(ScheduleItem start, ScheduleItem interval)
        {
            return new Schedule.IntervalItem()
            {
                Start = start,
                Interval = interval
            };
        }

        public ScheduleItem Interval(int interval)
        {
            return new Schedule.IntervalItem
            {
                Start = new Schedule.AllItem(), 
                Interval = new Schedule.ValueItem { Value = interval }
            };
        }

        public ScheduleItem Interval(ScheduleItem start, int interval)
        {
            return new Schedule.IntervalItem
            {
                Start = start, 
                Interval = new Schedule.ValueItem { Value = interval }
            };
        }

        /// <summary>
        /// Both parts become ValueItems, e.g. (10, 15) renders as "10/15".
        /// </summary>
        public ScheduleItem Interval(int start, int interval)
        {
            return new Schedule.IntervalItem
            {
                Start = new Schedule.ValueItem { Value = start }, 
                Interval = new Schedule.ValueItem { Value = interval }
            };
        }


        public ScheduleItem Last(int? value = null)
        {
            return new Schedule.LastItem(value);
        }

        /// <summary>
        /// Combines Last and Weekday, rendering as "LW".
        /// </summary>
        public ScheduleItem LastWeekday()
        {
            return new Schedule.WeekdayItem(Last());
        }

        public ScheduleItem List(params ScheduleItem[] items)
        {
            return new Schedule.ListItem
            {
                Items = items
            };
        }

        /// <summary>
        /// Wraps each number in a ValueItem, e.g. (1, 3, 5) renders "1,3,5"; no arguments give an
        /// empty list.
        /// </summary>
        public ScheduleItem List(params int[] items)
        {
            return new Schedule.ListItem
            {
                Items = items.Select(x => new Schedule.ValueItem
                {
                    Value = x
                }).ToArray<ScheduleItem>()
            };
        }

        public ScheduleItem Ordinal(System.DayOfWeek day, int week)
        {
            // Maps Sunday through Saturday to 1 through 7; a value outside the enum's named
            // members throws.
            int dayValue = day switch
            {
                System.DayOfWeek.Sunday => 1,
                System.DayOfWeek.Monday => 2,
                System.DayOfWeek.Tuesday => 3,
                System.DayOfWeek.Wednesday => 4,
                System.DayOfWeek.Thursday => 5,
                System.DayOfWeek.Friday => 6,
                System.DayOfWeek.Saturday => 7,
                _ => throw new ArgumentOutOfRangeException(nameof(day))
            };

            return Ordinal(dayValue, week);
        }

        /// <summary>
        /// Takes the numbers as given without range checks, e.g. (6, 2) renders "6#2".
        /// </summary>
        public ScheduleItem Ordinal(int day, int week)
        {
            return new Schedule.OrdinalDayOfWeekItem(day, week);
        }

        public ScheduleItem Range(ScheduleItem start, int end)
        {
            return new Schedule.RangeItem(start, end);
        }

        /// <summary>
        /// Start becomes a ValueItem, e.g. (9, 17) renders "9-17".
        /// </summary>
        public ScheduleItem Range(int start, int end)
        {
            return new Schedule.RangeItem()
            {
                Start = new Schedule.ValueItem
                {
                    Value = start
                }, 
                End = end
            };
        }

        public ScheduleItem Value(int value)
        {
            return new Schedule.ValueItem
            {
                Value = value
            };
        }

        public ScheduleItem Weekday(int value)
        {
            return new Schedule.WeekdayItem(Value(value));
        }
    }

    public interface IDayOfMonthBuilder : IItemBuilder
    {
        /// <summary>
        ///     Last day of month
        /// </summary>
        /// <param name="value">x day before the end of the month</param>
        public ScheduleItem Last(int? value = null);

        /// <summary>
        /// Wraps a ValueItem in a WeekdayItem, so Weekday(15) renders "15W".
        /// </summary>
        public ScheduleItem Weekday(int value);

        public ScheduleItem LastWeekday();
    }

    /// <summary>
    /// Offered only to DayOfWeek callbacks, adding Last and the day#week Ordinal forms to the
    /// common set.
    /// </summary>
    public interface IDayOfWeekBuilder : IItemBuilder
    {
        public ScheduleItem Last(int? value = null);

        public ScheduleItem Ordinal(System.DayOfWeek day, int week);

        public ScheduleItem Ordinal(int day, int week);
    }

    /// <summary>
    /// The common set every field callback receives; Seconds, Minutes, Hour, Month and Year
    /// callbacks see only these.
    /// </summary>
    public interface IItemBuilder
    {
        public ScheduleItem All();

        public ScheduleItem Interval(ScheduleItem start, ScheduleItem interval);

        public ScheduleItem Interval(int interval);

        public ScheduleItem Interval(ScheduleItem start, int interval);

        public ScheduleItem Interval(int start, int interval);

        public ScheduleItem List(params ScheduleItem[] items);

        public ScheduleItem List(params int[] items);

        public ScheduleItem Range(ScheduleItem start, int end);

        public ScheduleItem Range(int start, int end);

        public ScheduleItem Value(int value);
    }
}
