/*
 * Checks that Schedule models become Quartz cron strings through ToCron. One schedule comes from
 * JSON and is round-tripped through System.Text.Json before conversion. A Quartz trigger then
 * confirms its next fire time. The other schedules are built in code to cover lists, ordinals,
 * last-day offsets and a missing year.
 */
using System.Text.Json;
using Pritador.Scheduling;
using Pritador.Scheduling.Models;
using Quartz;

namespace Pritador.Tests.Libraries;

public class ScheduleTests
{
    [Fact]
    public void Schedule_from_json_builds_a_quartz_cron_trigger()
    {
        // The JSON form the Orleans surrogate carries: every 15 minutes from minute 5, 08:00-17:00,
        // on the last weekday of the month, any month, any year.
        const string json = """
            {"kind":"schedule","timezone":"UTC",
             "seconds":{"kind":"value","value":0},
             "minute":{"kind":"interval","start":{"kind":"value","value":5},"interval":{"kind":"value","value":15}},
             "hour":{"kind":"range","start":{"kind":"value","value":8},"end":17},
             "dayOfMonth":{"kind":"w","value":{"kind":"l"}},
             "month":{"kind":"*"},
             "dayOfWeek":{"kind":"?"}}
            """;
        var schedule = JsonSerializer.Deserialize<Schedule>(json)!;
        // The surrogate writes it back with the same default options.
        schedule = JsonSerializer.Deserialize<Schedule>(JsonSerializer.SerializeToUtf8Bytes(schedule))!;

        var cron = schedule.ToCron();
        // The fields are seconds, minutes, hours, day of month, month, day of week and year; LW
        // means the last weekday of the month.
        Assert.Equal("0 5/15 8-17 LW * ? *", cron);

        var trigger = (ICronTrigger)TriggerBuilder.Create().StartAt(new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero))
            .WithCronSchedule(cron, b => b.InTimeZone(TimeZoneInfo.FindSystemTimeZoneById(schedule.Timezone!)))
            .Build();
        var next = trigger.GetFireTimeAfter(new DateTimeOffset(2025, 5, 1, 0, 0, 0, TimeSpan.Zero));
        // That month's last day falls on a Saturday, so LW picks the Friday before it, and the
        // first fire in the window is minute 5 of hour 8 UTC.
        Assert.Equal(new DateTimeOffset(2025, 5, 30, 8, 5, 0, TimeSpan.Zero), next);
    }

    [Fact]
    public void Schedule_lists_ordinals_and_no_year()
    {
        var schedule = new Schedule
        {
            Minute = new Schedule.ListItem([new Schedule.ValueItem(0), new Schedule.ValueItem(30)]),
            Hour = new Schedule.ValueItem(6),
            DayOfWeek = new Schedule.OrdinalDayOfWeekItem(2, 1),
            Year = null,
        };

        // Unset seconds render as "*", and with a day of week given the day of month becomes "?".
        // Year = null drops the seventh field, and 2#1 is Quartz for the first Monday.
        Assert.Equal("* 0,30 6 ? * 2#1", schedule.ToCron());
        Assert.True(CronExpression.IsValidExpression(schedule.ToCron()));
        // Leaving Year unset, rather than null, renders "*"; LastItem(3) gives L-3, three days
        // before the month's last day.
        Assert.Equal("0 0 0 L-3 * ? *", new Schedule { Seconds = new Schedule.ValueItem(0), Minute = new Schedule.ValueItem(0), Hour = new Schedule.ValueItem(0), DayOfMonth = new Schedule.LastItem(3), DayOfWeek = new Schedule.UnspecifiedItem() }.ToCron());
    }
}
