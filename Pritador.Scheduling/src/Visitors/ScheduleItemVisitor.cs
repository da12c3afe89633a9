/*
 * Declares one Visit overload per schedule node type plus one for Schedule itself. Each node's
 * Accept calls the matching overload, so a subclass must handle every kind, and a new node type
 * needs a new overload here.
 */
using Pritador.Scheduling.Models;

namespace Pritador.Scheduling.Visitors;

public abstract class ScheduleItemVisitor
{
    public abstract void Visit(Schedule.OrdinalDayOfWeekItem item);
    public abstract void Visit(Schedule.ListItem item);
    public abstract void Visit(Schedule.IntervalItem item);
    public abstract void Visit(Schedule.RangeItem item);
    public abstract void Visit(Schedule.ValueItem item);
    public abstract void Visit(Schedule.AllItem item);
    public abstract void Visit(Schedule.WeekdayItem item);
    public abstract void Visit(Schedule.LastItem item);
    public abstract void Visit(Schedule.UnspecifiedItem item);

    public abstract void Visit(Schedule item);
}
