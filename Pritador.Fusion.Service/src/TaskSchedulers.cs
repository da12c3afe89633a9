/*
 * Holds two process-wide TaskScheduler instances, System and Database, each a separate
 * ThreadPoolTaskScheduler created once when the class is first used.
 */
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;

namespace Pritador.Fusion.Service;

public static class TaskSchedulers
{
    public static readonly TaskScheduler System = new ThreadPoolTaskScheduler(1, "System");

    public static readonly TaskScheduler Database = new ThreadPoolTaskScheduler(1, "Database");
}
