/*
 * Writes a schedule tree as cron text into the StringBuilder passed to the constructor, appending
 * as it goes. Composite items recurse into their children through Accept, so nesting such as a
 * list of ranges renders as "1-5,10-15". It never clears the builder, so one instance appends
 * consecutive schedules back to back.
 */
using System.Text;
using Pritador.Scheduling.Models;

namespace Pritador.Scheduling.Visitors;

public class CronBuilderScheduleVisitor(StringBuilder stringBuilder) : ScheduleItemVisitor
{
    public override void Visit(Schedule.OrdinalDayOfWeekItem ordinal)
    {
        stringBuilder.AppendFormat("{0}#{1}", ordinal.Day, ordinal.Week);
    }

    public override void Visit(Schedule.ListItem list)
    {
        for (var i = 0; i < list.Items.Length; i++)
        {
            var item = list.Items[i];
            // The separator goes between items only, so an empty list writes nothing and a single
            // item gets no comma.
            var isLast = i >= list.Items.Length - 1;
            item.Accept(this);
            if (!isLast)
            {
                stringBuilder.Append(',');
            }
        }
    }

    public override void Visit(Schedule.IntervalItem interval)
    {
        interval.Start.Accept(this);
        stringBuilder.Append('/');
        interval.Interval.Accept(this);
    }

    public override void Visit(Schedule.RangeItem range)
    {
        range.Start.Accept(this);
        stringBuilder.Append('-');
        // End is a plain number, appended without visiting.
        stringBuilder.Append(range.End);
    }

    public override void Visit(Schedule.ValueItem value)
    {
        stringBuilder.Append(value.Value);
    }

    public override void Visit(Schedule.AllItem item)
    {
        stringBuilder.Append('*');
    }

    public override void Visit(Schedule.WeekdayItem weekDay)
    {
        weekDay.Value.Accept(this);
        stringBuilder.Append("W");
    }

    public override void Visit(Schedule.LastItem last)
    {
        stringBuilder.Append('L');
        if (last.Value.HasValue)
        {
            // An offset n is written as "-n" after L, e.g. 3 gives "L-3".
            stringBuilder.AppendFormat("-{0}", last.Value.ToString());
        }
    }

    public override void Visit(Schedule.UnspecifiedItem item)
    {
        stringBuilder.Append('?');
    }

    public override void Visit(Schedule schedule)
    {
        schedule.Seconds.Accept(this);
        stringBuilder.Append(' ');
        schedule.Minute.Accept(this);
        stringBuilder.Append(' ');
        schedule.Hour.Accept(this);
        stringBuilder.Append(' ');
        schedule.DayOfMonth.Accept(this);
        stringBuilder.Append(' ');
        schedule.Month.Accept(this);
        stringBuilder.Append(' ');
        schedule.DayOfWeek.Accept(this);
        // Year is optional: when null, the output has six fields and no trailing space.
        if (schedule.Year != null)
        {
            stringBuilder.Append(' ');
            schedule.Year?.Accept(this);
        }
    }
}
