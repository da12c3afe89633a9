/*
 * Renders a Schedule as a space-separated cron string by running the cron visitor into a fresh
 * StringBuilder.
 */
using System.Text;
using Pritador.Scheduling.Models;
using Pritador.Scheduling.Visitors;

namespace Pritador.Scheduling;

public static class ScheduleExtensions
{
    public static string ToCron(this Schedule schedule)
    {
        var stringBuilder = new StringBuilder();
        new CronBuilderScheduleVisitor(stringBuilder).Visit(schedule);
        return stringBuilder.ToString();
    }
}
