/*
 * Pipeline resource for a MySQL database that hands every operation to one DatabaseEngine, which
 * it builds with its own ThreadPoolTaskScheduler. InitializeAsync registers the four traits the
 * resource offers. ConfigureAsync, StartAsync and StopAsync map one-to-one onto the engine's
 * lifecycle. Query, insert, stored-procedure, store-and-forward and sidecar methods are direct
 * pass-throughs. The data and sidecar methods carry Licensable, while the store-and-forward state
 * and purge methods do not. Disposal releases nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Infrastructure.Traits.StoreForward;

using Apache.Arrow;

using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Database.MySql;

public class MySqlResource : IResource, IResourceService, Traits.IDatabase, IStoreForward, IConnectable
{
	private DatabaseEngine Engine { get; }

	public MySqlResource(ILoggerFactory loggerFactory, ILogger<MySqlResource> log)
	{
		// Each resource instance gets its own engine and scheduler, and the engine holds all
		// connection and store-and-forward state.
		Engine = new DatabaseEngine(loggerFactory, log, new ThreadPoolTaskScheduler(1, nameof(MySqlResource)));
	}

	public Task InitializeAsync(IResourceContext context)
	{
		// Only registration happens here; configuration waits for ConfigureAsync, and IResource
		// itself is not registered as a trait.
		context.RegisterTrait<IResourceService>();
		context.RegisterTrait<IConnectable>();
		context.RegisterTrait<Traits.IDatabase>();
		context.RegisterTrait<IStoreForward>();

		return Task.CompletedTask;
	}

	public Task ConfigureAsync(IResourceContext context)
	{
		// Passes only context.Resource to the engine, which configures from it.
		return Engine.ConfigureAsync(context.Resource);
	}

	public async Task StartAsync()
	{
		await Engine.StartAsync();
	}

	public async Task StopAsync()
	{
		await Engine.StopAsync();
	}

	/// <summary>
	/// Query from the database, using parameters from the arrow <see cref="RecordBatch"/> data
	/// </summary>
	/// <remarks><see cref="Schema"/> of input and output is identical</remarks>
	[Licensable]
	public Task<(RecordBatch output, int rowsProcessed)> QueryParameterizedAsync(Commands.DbQueryCommand query, CancellationToken cancellationToken)
	{
		return Engine.QueryParameterizedAsync(query, cancellationToken);
	}

	/// <summary>
	/// Insert data to the database
	/// </summary>
	[Licensable]
	public Task InsertAsync(ArraySegment<Commands.DbInsertCommand> commandBatch, bool storeForward, CancellationToken cancellationToken)
	{
		// commandBatch is an ArraySegment, so callers can pass part of a larger array without
		// copying it.
		return Engine.InsertAsync(commandBatch, storeForward, cancellationToken);
	}

	[Licensable]
	public Task<Infrastructure.StoredProcedureResult> CallAsync(Commands.DbStoredProcedureCommand command, RecordBatch data, CancellationToken cancellationToken)
	{
		return Engine.CallAsync(command, data, cancellationToken);
	}

	public Task<StoreForwardState> GetStoreForwardStateAsync()
	{
		return Engine.GetStoreForwardStateAsync();
	}

	public Task PurgeStoreForwardAsync()
	{
		return Engine.PurgeStoreForwardAsync();
	}

	#region Sidecar methods

	[Licensable]
	public Task<ResourceHandlers.Commands.FetchSqlDefinitionResponse> FetchSqlDefinitionAsync(ResourceHandlers.Commands.FetchSqlDefinitionRequest request, CancellationToken cancellationToken)
	{
		return Engine.FetchSqlDefinitionAsync(request, cancellationToken);
	}

	[Licensable]
	public Task<ResourceHandlers.Commands.FetchSchemaResponse> FetchSchemaAsync(CancellationToken cancellationToken)
	{
		return Engine.FetchSchemaAsync(cancellationToken);
	}

	[Licensable]
	public Task<ResourceHandlers.FetchTableColumnsResponse> FetchTableColumnsAsync(Infrastructure.FetchTableColumnOptions fetchTableColumnOptions, CancellationToken cancellationToken)
	{
		return Engine.FetchTableColumnsAsync(fetchTableColumnOptions, cancellationToken);
	}

	[Licensable]
	public Task<ResourceHandlers.Commands.FetchStoredProcedureResponse> FetchStoredProcedureDefinitionAsync(ResourceHandlers.Commands.FetchStoredProcedureRequest request, CancellationToken cancellationToken)
	{
		return Engine.FetchStoredProcedureDefinitionAsync(request, cancellationToken);
	}

	[Licensable]
	public Task<Infrastructure.StoredProcedureResult> ExecuteStoredProcedureAsync(ResourceHandlers.Commands.TestStoredProcedureRequest request, CancellationToken cancellationToken)
	{
		return Engine.ExecuteStoredProcedureAsync(request, cancellationToken);
	}

	[Licensable]
	public Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string>? configuration, CancellationToken cancellationToken)
	{
		// configuration may be null and is passed on unchanged.
		return Engine.TestConnectionAsync(configuration, cancellationToken);
	}

	#endregion

	#region IDisposable pattern

	public void Dispose()
	{
	}

	/// <summary>
	/// Completes synchronously after calling Dispose, which has nothing to release.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		Dispose();
		return ValueTask.CompletedTask;
	}

	#endregion
}
