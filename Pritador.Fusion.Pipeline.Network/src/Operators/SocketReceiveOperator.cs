/*
 * Two pipeline operators that connect Arrow record batches to a UDP socket resource through the
 * INetworkSocket trait. The receive operator asks the resource to listen on a port and subscribes
 * to the broadcast stream it returns. It emits one single-row batch per datagram and keeps a
 * persisted count under a lock so it can stop after a configured number. The send operator builds
 * its destination once during initialization. For each incoming batch it sends every value of a
 * binary column concurrently, then emits per-row success flags and messages. Both operators log
 * errors and also emit them on an Error selector.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Network.Models;
using Pritador.Fusion.Pipeline.Network.Traits;
using Orleans;
using Orleans.Services;

namespace Pritador.Fusion.Pipeline.Network.Operators;

public class ReceiveUdpOperator : BasePipelineOperator
{
    /// <summary>
    /// Output column name used when Options.Column is null, empty or whitespace.
    /// </summary>
    private const string ColumnName = "Data";

    public ReceiveUdpOperator.Options Config { get; private set; } = new ReceiveUdpOperator.Options();

    /// <summary>
    /// Received carries each datagram, Error carries a one-column ErrorMessage batch, and Done is
    /// emitted with a null batch after the loop ends.
    /// </summary>
    public enum Selector
    {
        Received, // 0
        Error,   // 1
        Done    // 2
   }

    public async override Task InitializeAsync(IPipelineOperatorContext context)
    {
        Config = context.Configuration<ReceiveUdpOperator.Options>();

        // Only the upper bound of the UDP port range is checked here.
        if (Config.Port > 65535)
        {
            context.FatalError("Invalid UDP listening port. Must be in range 0 - 65535");
        }

        // Confirms that the configured resource exists; ExecuteAsync resolves its INetworkSocket
        // trait again by the same id.
        var resource = await context
            .GetResourceAsync(Config.Resource);

        if (resource == null)
        {
            context.FatalError("Could not locate socket resource");
        }
    }
	
	public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
	{
		// This grain token goes to the resource's listener, and cancelling it in the finally block
		// stops that listener whenever this method leaves the loop.
		using var cancellationTokenSource = new GrainCancellationTokenSource();

		try
		{
			var column = string.IsNullOrWhiteSpace(Config.Column) ? ReceiveUdpOperator.ColumnName : Config.Column;
			// The resource starts listening and returns the id of a broadcast stream that carries
			// each received datagram as a SocketReceiveResult.
			var streamId = await context
				.GetResourceTrait<INetworkSocket>(Config.Resource)
				.ListenAsync(Config.Port, cancellationTokenSource.Token);

			var stream = context
				.GetStream<SocketReceiveResult>(streamId);

			// The subscription uses the pipeline token, while the listener uses the separate grain
			// token above, so both are ended when this method exits.
			await foreach (var result in stream.SubscribeAsync(cancellationToken))
			{
				try
				{
					// One row per datagram: the raw bytes go in the chosen column, the sender
					// address goes in as text and the sender port as an Int32.
					var outgoing = new RecordBatch.Builder()
						.Append(column, false, x => x.Binary(b => b.Append(result.Buffer.AsSpan())))
						.Append("RemoteAddress", false, x => x.String(b => b.Append(result.RemoteEndPoint.Address.ToString())))
						.Append("RemotePort", false, x => x.Int32(b=> b.Append(result.RemoteEndPoint.Port)))
						.Build();

					await context
						.EmitAsync(outgoing, ReceiveUdpOperator.Selector.Received);

					var done = false;

					// The counter is read, incremented and committed inside the lock, so it lives
					// in operator state rather than in a local variable.
					await context.LockAsync(async ctx =>
					{					
						var state = await ctx.GetAsync<ReceiveUdpOperator.State>();
					
						state.Count++;
						// Example: with Count = 3 the third datagram makes state.Count 3, 3 < 3 is
						// false, and the loop stops; Count 0 or negative never stops it this way.
						done = Config.Count > 0 && !(state.Count<Config.Count);

						await ctx.CommitAsync(state);
					});

					if (done) 
					{
						break;
					}					
				}
				catch (Exception x) when (x is not OperationCanceledException)
				{
					// Failures while handling one datagram are logged and emitted on Error;
					// cancellation is not caught and leaves the method without emitting Done.
					var outgoing = ReceiveUdpOperator.Error(context, x.Message);

					await context.EmitAsync(outgoing, ReceiveUdpOperator.Selector.Error);

					// Without StopOnError the loop keeps consuming later datagrams after an error.
					if (Config.StopOnError)
					{
						break;
					}					
				}
			}
		}
		finally
		{
            await cancellationTokenSource.Cancel();
		}

		// Reached only after a normal exit from the loop (count reached, StopOnError, or end of
		// stream); an exception skips Done.
		await context.EmitAsync((RecordBatch?)null, ReceiveUdpOperator.Selector.Done);
	}

	/// <summary>
	/// Logs the message and returns a one-row ErrorMessage batch; the caller chooses when to emit
	/// it.
	/// </summary>
	private static RecordBatch Error(IPipelineOperatorContext context, string message)
	{
		var error = new RecordBatch.Builder()
			.Append("ErrorMessage", false, x => x.String(b => b.Append(message)))
			.Build();

		//	Requirement: Every operator MUST emit the error to the pipeline logs.
		context.Error(message);

		return error;
	}

	/// <summary>
	/// Count is the number of datagrams after which to stop, StopOnError decides whether an error
	/// ends the loop, and Column overrides the output column name.
	/// </summary>
	public class Options
   {
      public Guid Resource { get; set; }
      public int Count { get; set; }
      public int Port { get; set; }
      public string? Column { get; set; }
      public bool StopOnError { get; set; }
   }

   /// <summary>
   /// Persisted through the context's lock and commit; Count holds the number of datagrams emitted
   /// so far.
   /// </summary>
   public struct State
   {
      public int Count { get; set; }
   }
}

public class SendUdpOperator : BasePipelineOperator
{
   private const string DefaultColumnName = "Data";

   /// <summary>
   /// Set by InitializeAsync; ExecuteAsync raises a fatal error if it is still null.
   /// </summary>
   private Options? Config { get; set; }
   /// <summary>
   /// Built once from the configured address and port, then reused for every row.
   /// </summary>
   private IPEndPoint? DestinationEndpoint { get; set; }

   public enum Selector
   {
      Success,
      Error
   }

   public class Options
   {
      public Guid Resource { get; set; }
      public string? DestinationAddress { get; set; }
      public int DestinationPort { get; set; }
      public string? SourceColumn { get; set; }
   }

   /// <summary>
   /// Logs the message and emits it as a one-row ErrorMessage batch on the Error selector.
   /// </summary>
   private async Task ErrorAsync(IPipelineOperatorContext context, string message)
   {
      var batch = new RecordBatch.Builder()
         .Append("ErrorMessage", false, x => x.String(b => b.Append(message)))
         .Build();

      context.Error(message);

      await context.EmitAsync(batch, Selector.Error);
   }

   public async override Task InitializeAsync(IPipelineOperatorContext context)
   {
      Config = context.Configuration<Options>();

      var resource = await context
         .GetResourceAsync(Config.Resource);

      if (resource == null)
      {
         context.FatalError("Could not locate socket resource");
         return;
      }

      // IPAddress.TryParse accepts both IPv4 and IPv6 text; a null address fails to parse.
      if (!IPAddress.TryParse(Config.DestinationAddress, out var address))
      {
         context.FatalError("Destination address must be a valid IPv4 or IPV6 address");
         return;
      }

      DestinationEndpoint = new(address, Config.DestinationPort);
   }

   public async override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
   {
      if (Config == null)
      {
         context.FatalError("Operator is not configured");
         return;
      }

      // Only a null SourceColumn falls back to "Data"; an empty string is used as given.
      var columnName = Config.SourceColumn ?? DefaultColumnName;
      // A missing column and a non-binary column both give null here, which leads to an Error
      // batch rather than a fatal error.
      var dataColumn = data.Column(columnName) as BinaryArray;

      if (dataColumn == null)
      {
         await ErrorAsync(context, "Incoming record batch must contain a binary column");
         return;
      }

      await context
         .ScheduleAsync(async (_) =>
         {
            var socket = context.GetResourceTrait<INetworkSocket>(Config!.Resource);   
            // Arrays are indexed by row, so results keep input order even though sends run
            // concurrently, and each task writes only its own slot.
            var status = new bool[dataColumn.Length];
            var messages = new string[dataColumn.Length];

            try
            {
               await Task.WhenAll(Enumerable
                  .Range(0, dataColumn.Length)
                  .Select(async index =>
                  {
                     var buffer = dataColumn.ValueBuffer.Memory;
                     // Each value is a slice of the shared value buffer; example: offsets 0, 5, 9
                     // give row 1 offset 5 and length 4.
                     var offset = dataColumn.ValueOffsets[index];
                     var length = dataColumn.GetValueLength(index);

                     var request = new SendSocketRequest
                     {
                        Data = buffer.Slice(offset, length),
                        DestinationEndpoint = DestinationEndpoint!,
                     };

                     // SendAsync reports most failures through Success and ErrorMessage; only
                     // cancellation comes back as an exception.
                     var result = await socket.SendAsync(request, cancellationToken);

                     status[index] = result.Success;
                     // Successful sends leave ErrorMessage null, which is why the Message column
                     // below is nullable.
                     messages[index] = result.ErrorMessage!;

                  })
                  .ToArray()
               );

               // One output row per input row, with Result flags and Message texts in input order.
               var batch = new RecordBatch.Builder()
                  .Append("Result", false, x => x.Boolean(dp => dp.AppendRange(status)))
                  .Append("Message", true, x => x.String(dq => dq.AppendRange(messages)))
                  .Build();

               await context.EmitAsync(batch, Selector.Success);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception x)
            {
               // Any other exception, for example from resolving the socket or building the batch,
               // is emitted as an error; cancellation above is swallowed and produces no output.
               await ErrorAsync(context, x.Message);
            }
         });
   }
}
