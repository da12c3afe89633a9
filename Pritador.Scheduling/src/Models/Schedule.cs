/*
 * Defines the schedule tree: a Schedule holds one ScheduleItem per cron field, and each nested
 * item type models one kind of field expression (single value, list, range, step, last, weekday,
 * day#week, every, unspecified). Every node implements Accept by calling visitor.Visit(this). The
 * compiler therefore picks the Visit overload for that node's own type, so a visitor can walk the
 * tree without type checks. The string each constructor passes to the base becomes Kind and
 * matches the JSON discriminator registered on ScheduleItem.
 */
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using Pritador.Scheduling.Visitors;

namespace Pritador.Scheduling.Models;

/// <summary>
/// Derives from ScheduleItem so a whole schedule can be visited like any field; the cron visitor
/// writes the fields in the order seconds, minute, hour, day of month, month, day of week, year.
/// </summary>
public class Schedule : ScheduleItem
{
    [JsonPropertyName("seconds")]
    public ScheduleItem? Seconds { get; set; } = new AllItem();

    [JsonPropertyName("minute")]
    public ScheduleItem? Minute { get; set; } = new AllItem();

    [JsonPropertyName("hour")]
    public ScheduleItem? Hour { get; set; } = new AllItem();

    /// <summary>
    /// Defaults to "?" while day of week defaults to "*", so a newly constructed Schedule renders
    /// as "* * * ? * * *".
    /// </summary>
    [JsonPropertyName("dayOfMonth")]
    public ScheduleItem? DayOfMonth { get; set; } = new UnspecifiedItem();

    [JsonPropertyName("month")]
    public ScheduleItem? Month { get; set; } = new AllItem();

    [JsonPropertyName("dayOfWeek")]
    public ScheduleItem? DayOfWeek { get; set; } = new AllItem();

    /// <summary>
    /// Unlike the builder, which leaves year null, a directly constructed Schedule has a year item,
    /// so its cron string has seven fields.
    /// </summary>
    [JsonPropertyName("year")]
    public ScheduleItem? Year { get; set; } = new AllItem();

    public Schedule() : base("schedule")
    {

    }

    /// <summary>
    /// The cron visitor does not write this value, so it only travels with the serialized model.
    /// </summary>
    [JsonPropertyName("timezone")]
    public string? Timezone { get; set; }

    public override void Accept(ScheduleItemVisitor visitor)
    {
        visitor.Visit(this);
    }

    /// <summary>
    /// Renders as "day#week", e.g. Day 2 and Week 3 give "2#3".
    /// </summary>
    public class OrdinalDayOfWeekItem : ScheduleItem
    {
        public OrdinalDayOfWeekItem(int day, int week) : this()
        {
            Day = day;
            Week = week;
        }

        public OrdinalDayOfWeekItem() : base("ordinal")
        {
        }

        [JsonPropertyName("day")]
        public int Day { get; set; }

        [JsonPropertyName("week")]
        public int Week { get; set; }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Renders its items comma-separated; it starts as an empty array, which renders as nothing.
    /// </summary>
    public class ListItem : ScheduleItem
    {
        public ListItem(ScheduleItem[] items) : this()
        {
            Items = items;
        }

        public ListItem() : base("list")
        {
        }

        [JsonPropertyName("items")]
        public ScheduleItem[] Items { get; set; } = [];

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    public class IntervalItem : ScheduleItem
    {
        public IntervalItem(ScheduleItem start, ScheduleItem interval) : this()
        {
            Start = start;
            Interval = interval;
        }

        public IntervalItem() : base("interval")
        {
        }

        [JsonPropertyName("start")]
        public required ScheduleItem Start { get; set; }

        [JsonPropertyName("interval")]
        public required ScheduleItem Interval { get; set; }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Start is an item but End is a plain number; Start 1 and End 5 render as "1-5".
    /// </summary>
    public class RangeItem : ScheduleItem
    {
        /// <summary>
        /// SetsRequiredMembers lets callers use this constructor without an initializer for the
        /// required Start.
        /// </summary>
        [SetsRequiredMembers]
        public RangeItem(ScheduleItem start, int end) : this()
        {
            Start = start;
            End = end;
        }

        public RangeItem() : base("range")
        {
        }

        [JsonPropertyName("start")]
        public required ScheduleItem Start { get; set; }

        [JsonPropertyName("end")]
        public int End { get; set; }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    public class ValueItem : ScheduleItem
    {
        public ValueItem(int value) : this()
        {
            Value = value;
        }

        public ValueItem() : base("value")
        {
        }

        [JsonPropertyName("value")]
        public int Value { get; set; }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Renders as "*" and carries no data.
    /// </summary>
    public class AllItem : ScheduleItem
    {
        public AllItem() : base("*")
        {
        }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Wraps another item and renders it followed by W, e.g. value 15 gives "15W" and a LastItem
    /// gives "LW".
    /// </summary>
    public class WeekdayItem : ScheduleItem
    {
        [SetsRequiredMembers]
        public WeekdayItem(ScheduleItem value) : this()
        {
            Value = value;
        }

        public WeekdayItem() : base("w")
        {
        }

        [JsonPropertyName("value")]
        public required ScheduleItem Value { get; set; }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// A null Value renders as "L"; a value n renders as "L-n", e.g. 3 gives "L-3".
    /// </summary>
    public class LastItem : ScheduleItem
    {
        public LastItem(int? value) : this()
        {
            Value = value;
        }

        public LastItem() : base("l")
        {
        }

        [JsonPropertyName("value")]
        public int? Value { get; set; }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Renders as "?"; the builder puts it in whichever of day of month and day of week was not set
    /// last.
    /// </summary>
    public class UnspecifiedItem : ScheduleItem
    {
        public UnspecifiedItem() : base("?")
        {
        }

        public override void Accept(ScheduleItemVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
