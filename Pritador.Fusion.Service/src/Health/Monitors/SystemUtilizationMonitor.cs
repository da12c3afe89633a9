/*
 * Watches average CPU load across cluster nodes and raises alerts and a configuration advisory
 * when it stays high. Each evaluation fetches system information from the system grain, feeds the
 * average into the inherited warning and advisory metrics, then checks both against the configured
 * threshold. When the advisory metric trips, an advisory is dispatched whatever the Alert option
 * says; an alert is added only when alerting is enabled.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Options;

namespace Pritador.Fusion.Service.Health.Monitors;

public class SystemUtilizationMonitor : HealthMonitor
{
	public SystemUtilizationMonitor(HealthMonitorOptions options, Orleans.IGrainFactory grainFactory) : base(options, grainFactory)
	{
	}

	public override async Task EvaluateAsync(CancellationToken cancellationToken)
	{
		SystemInformation systemInformation = await GrainFactory.GetGrain<ISystemGrain>(Guid.Empty).GetSystemInformationAsync();
		if (systemInformation.Nodes?.Any() == true)
		{
			// Nodes without a CPU reading are skipped, so readings 0.4, none and 0.8 average to
			// 0.6; with no readings at all the default gives 0, and nothing is observed.
			var metric = systemInformation.Nodes.Where(node => node.Cpu.HasValue).Select(node => node.Cpu!.Value).DefaultIfEmpty(0d).Average();
			if (metric > 0)
			{
				WarningMetric.Observe(metric);
				AdvisoryMetric.Observe(metric);
			}
		}
		else
		{
			// Without node data, the metrics are neither fed nor evaluated this round.
			return;
		}

		if (Options.Alert && WarningMetric.Evaluate(Options.Threshold))
		{
			TimeSpan window = TimeSpan.FromSeconds(Options.WarningInterval);
			// The threshold prints as a percentage and the window in constant format, so 300
			// seconds shows as 00:05:00.
			var message = $"Average system load exceeded {Options.Threshold:P} over a {window:c} period.";
			Alert alert = new AlertBuilder().Severity(AlertSeverity.Warning).Title("System Alert").Message(message).Build();
			await AlertAsync(alert, cancellationToken);
		}

		if (AdvisoryMetric.Evaluate(Options.Threshold))
		{
			if (Options.Alert)
			{
				TimeSpan window = TimeSpan.FromSeconds(Options.AdvisoryInterval);
				var message = $"Average system load exceeded {Options.Threshold:P} over a {window:c} period. A system advisory was dispatched.";
				Alert alert = new AlertBuilder().Severity(AlertSeverity.Warning).Title("System Alert").Message(message).Build();
				await AlertAsync(alert, cancellationToken);
			}

			Advisory advisory = new()
			{
				Code = 1001,
				DateCreated = DateTime.UtcNow,
				DateLastModified = DateTime.UtcNow,
				Category = AdvisoryCategory.Configuration,
				Impact = AdvisoryImpact.Low,
				Subject = "High Average Utilization",
				Message = "High average system utilization. Consider taking measures to increase system capacity."
			};

			// The advisory is stamped with the current UTC time for both created and modified
			// dates, and a default token is passed instead of the caller's.
			await DispatchAdvisoryAsync(advisory, default);
		}
	}
}
