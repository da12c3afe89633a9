/*
 * Base of every schedule node: it stores the kind string each subclass passes in and declares
 * Accept for visitors. The attributes let System.Text.Json read and write the subclasses
 * polymorphically under a "kind" discriminator whose values match those kind strings.
 */
using System.Text.Json.Serialization;
using Pritador.Scheduling.Visitors;

namespace Pritador.Scheduling.Models;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Schedule.OrdinalDayOfWeekItem), "ordinal")]
[JsonDerivedType(typeof(Schedule.ListItem), "list")]
[JsonDerivedType(typeof(Schedule.IntervalItem), "interval")]
[JsonDerivedType(typeof(Schedule.RangeItem), "range")]
[JsonDerivedType(typeof(Schedule.ValueItem), "value")]
[JsonDerivedType(typeof(Schedule.AllItem), "*")]
[JsonDerivedType(typeof(Schedule.WeekdayItem), "w")]
[JsonDerivedType(typeof(Schedule.LastItem), "l")]
[JsonDerivedType(typeof(Schedule.UnspecifiedItem), "?")]
public abstract class ScheduleItem
{
    public abstract void Accept(ScheduleItemVisitor visitor);

    public string Kind { get; set; }

    public ScheduleItem(string kind)
    {
        Kind = kind;
    }
}
