/*
 * Per-operator runtime context that gives one operator its identity, an alerting logger, a lock
 * around its state, a route for sending batches downstream and access to grains and streams. Call
 * makes a CallOperatorContext child that keeps its own source id and selector and passes every
 * other member to its parent. Batches reach downstream operators only through the handler set by
 * SetEmitHandler; until one is set, ForwardAsync and EmitAsync drop the batch and complete.
 * Configuration is built once, in the constructor, from the flat dictionary it is given.
 */
using Apache.Arrow;

using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Orleans;
using Orleans.Runtime;
using Orleans.Serialization;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime
{
    public partial class RuntimePipelineOperatorContext : IPipelineOperatorContext
    {
        public partial class CallOperatorContext : IPipelineOperatorContext
        {
            /// <summary>
            /// Per-call view used by Call: it keeps its own source id and selector and passes
            /// everything else to the parent.
            /// </summary>
            private IPipelineOperatorContext Parent { get; }

            public CallOperatorContext(IPipelineOperatorContext parent, Guid sourceOperatorId, int selector)
            {
                Parent = parent;
                SourceOperatorId = sourceOperatorId;
                Selector = selector;
            }

            public IPipelineContext PipelineContext => Parent.PipelineContext;

            public IPipelineScheduleContext PipelineScheduleContext => Parent.PipelineScheduleContext;

            public Guid JobId => Parent.JobId;

            public Guid TopologyId => Parent.TopologyId;

            public Guid TopologyOperatorId => Parent.TopologyOperatorId;

            public Guid SourceOperatorId { get; set; }

            public int Selector { get; set; }

            /// <summary>
            /// Goes to the parent, so a nested call makes a child of the parent rather than of this
            /// child; this child's source id and selector are not carried into it.
            /// </summary>
            public IPipelineOperatorContext Call(Guid operatorId, int selector)
                => Parent.Call(operatorId, selector);

            /// <summary>
            /// Replaces the parent's handler, so every later forward or emit through the parent
            /// uses it, not just those made through this child.
            /// </summary>
            public void SetEmitHandler(EmitHandler handler)
                => Parent.SetEmitHandler(handler);

            public Microsoft.Extensions.Logging.ILogger Log => Parent.Log;

            public void Alert(PipelineAlertSeverity level, string text)
                => Parent.Alert(level, text);

            public T Configuration<T>() where T : class
                => Parent.Configuration<T>();

            public T Configuration<T>(string key) where T : class
                => Parent.Configuration<T>(key);

            public Task LockAsync(Func<IPipelineStateContext, Task> fn)
                => Parent.LockAsync(fn);

            public Task ForwardAsync(RecordBatch batch)
                => Parent.ForwardAsync(batch);

            /// <summary>
            /// The parent passes itself to the handler, so the handler sees the parent's
            /// SourceOperatorId and Selector, not this child's.
            /// </summary>
            public Task EmitAsync(RecordBatch batch, int selector)
                => Parent.EmitAsync(batch, selector);

            public Task EmitAsync<T>(RecordBatch batch, T selector)
                => Parent.EmitAsync(batch, selector);

            public Task ScheduleAsync(Func<IPipelineScheduleContext, Task> fn)
                => Parent.ScheduleAsync(fn);

            public Task<Resource?> GetResourceAsync(Guid id)
                => Parent.GetResourceAsync(id);

            public T GetResourceTrait<T>(Guid resourceId) where T : class, IResourceTrait
                => Parent.GetResourceTrait<T>(resourceId);

            public IBroadcastStream<T> GetStream<T>(BroadcastStreamId streamId)
                => Parent.GetStream<T>(streamId);

            /// <summary>
            /// The request context carries the parent's job, topology and operator ids, which a
            /// child shares with its parent.
            /// </summary>
            public void SetRequestContext()
                => Parent.SetRequestContext();
        }

        /// <summary>
        /// Each call gets a fresh child, so setting its source and selector leaves this context
        /// unchanged.
        /// </summary>
        public IPipelineOperatorContext Call(Guid operatorId, int selector) =>
            new CallOperatorContext(this, operatorId, selector);

        /// <summary>
        /// Stays unset until SetEmitHandler runs; ForwardAsync and EmitAsync check it for null
        /// before use.
        /// </summary>
        private EmitHandler EmitHandler { get; set; } = null!;

        private IGrainContext GrainContext { get; set; } = null!;

        private IGrainFactory GrainFactory { get; set; } = null!;

        /// <summary>
        /// The private generic ScheduleAsync starts grain calls on this scheduler, with
        /// CancellationToken attached; a token that is already cancelled means the call is never
        /// started.
        /// </summary>
        private TaskScheduler TaskScheduler { get; }

        private CancellationToken CancellationToken { get; }

        /// <summary>
        /// Guards StateContext with a count of one. SemaphoreSlim is not reentrant, so a function
        /// passed to LockAsync must not call LockAsync again on the same context, or the inner wait
        /// never ends.
        /// </summary>
        private SemaphoreSlim Lock { get; }

        private RuntimePipelineOperatorStateContext StateContext { get; }

        public void SetEmitHandler(EmitHandler handler)
            => EmitHandler = handler;

        public IPipelineContext PipelineContext { get; }

        public IPipelineScheduleContext PipelineScheduleContext { get; }

        public Guid JobId => PipelineContext.JobId;

        public Guid TopologyId => PipelineContext.TopologyId;

        public Guid TopologyOperatorId { get; }

        public Guid SourceOperatorId { get; set; }

        public int Selector { get; set; }

        public Microsoft.Extensions.Logging.ILogger Log { get; }

        private IConfiguration Config { get; }

        /// <summary>
        /// GetRequiredService throws when the activation services have no IGrainFactory, so
        /// construction fails before any operator runs.
        /// </summary>
        public RuntimePipelineOperatorContext(IPipelineContext context, Guid operatorId, IGrainContext grainContext, TaskScheduler taskScheduler, IDictionary<string, string> configuration, Microsoft.Extensions.Logging.ILogger logger, CancellationToken cancellationToken)
        {
            PipelineContext = context;
            // Schedule work gets a context built from the grain context and is handed to callers
            // through the public ScheduleAsync.
            PipelineScheduleContext = new RuntimePipelineScheduleContext(grainContext);
            TopologyOperatorId = operatorId;
            SourceOperatorId = Guid.Empty;
            GrainContext = grainContext;
            GrainFactory = GrainContext.ActivationServices.GetRequiredService<IGrainFactory>();
            TaskScheduler = taskScheduler;
            CancellationToken = cancellationToken;
            // Passing this lets alerts from the operator's log carry TopologyOperatorId.
            Log = new RuntimePipelineLogger(this, logger);
            Lock = new SemaphoreSlim(1, 1);
            // -1 means no selector; ForwardAsync sends that same value.
            Selector = -1;
            StateContext = new RuntimePipelineOperatorStateContext();

            // Flat keys from the operator configuration; section nesting comes from ':' in the key
            // names.
            Config = new ConfigurationBuilder()
                .AddInMemoryCollection(configuration)
                .Build();
        }

        /// <summary>
        /// Adding TopologyOperatorId makes the job context tag the alert with this operator, both
        /// in the dispatched alert and in its PipelineContextId.
        /// </summary>
        public void Alert(PipelineAlertSeverity level, string text)
            => PipelineContext.Alert(level, text, TopologyOperatorId);

        /// <summary>
        /// Null when the configuration has no matching values, despite the non-null return type.
        /// </summary>
        public T Configuration<T>() where T : class
            => Config.Get<T>() !;

        /// <summary>
        /// The key is a section path, so "Outer:Inner" reads the Inner section nested under Outer;
        /// a missing section yields null.
        /// </summary>
        public T Configuration<T>(string key) where T : class
            => Config.GetSection(key).Get<T>() !;

        public async Task LockAsync(Func<IPipelineStateContext, Task> fn)
        {
            ArgumentNullException.ThrowIfNull(fn);

            // The wait sits inside the try, but because it cannot be cancelled it returns only
            // after the lock is taken, so the finally releases only a lock this call holds, even
            // when fn throws.
            try
            {
                // Not cancellable, so a stopping job still waits for the lock holder to finish.
                await Lock.WaitAsync(CancellationToken.None);
                await fn(StateContext);
            }
            finally
            {
                Lock.Release();
            }
        }

        /// <summary>
        /// A missing handler means no downstream operators, so the batch is dropped and the call
        /// completes.
        /// </summary>
        public Task ForwardAsync(RecordBatch batch)
            => EmitHandler?.Invoke(this, batch, -1, CancellationToken)
                ?? Task.CompletedTask;

        /// <summary>
        /// The selector goes to the handler as it is; which downstream operators receive the batch
        /// is up to the handler.
        /// </summary>
        public Task EmitAsync(RecordBatch batch, int selector)
            => EmitHandler?.Invoke(this, batch, selector, CancellationToken)
                ?? Task.CompletedTask;

        /// <summary>
        /// Enum or numeric selectors become int; a value that cannot be converted throws.
        /// </summary>
        public Task EmitAsync<T>(RecordBatch batch, T selector)
            => EmitAsync(batch, (int)(Convert.ChangeType(selector, typeof(int)) ?? -1));

        /// <summary>
        /// Runs fn at once on the caller's thread rather than on TaskScheduler, unlike the private
        /// generic overload used by GetResourceAsync.
        /// </summary>
        public Task ScheduleAsync(Func<IPipelineScheduleContext, Task> fn)
            => fn(PipelineScheduleContext);

        /// <summary>
        /// Runs on the operator's scheduler, so the grain call is issued from the grain's own
        /// context.
        /// </summary>
        public Task<Resource?> GetResourceAsync(Guid id)
            => ScheduleAsync(async grainFactory =>
            {
                var grain = grainFactory.GetGrain<IResourceGrain>(id);
                return await grain.GetAsync();
            });

        /// <summary>
        /// Only builds a typed grain reference from the resource id; no grain call and no
        /// scheduling happen here, unlike GetResourceAsync.
        /// </summary>
        public T GetResourceTrait<T>(Guid resourceId)
            where T : class, IResourceTrait
            => GrainFactory.GetGrain<IResourceGrain>(resourceId).AsReference<T>();

        public IBroadcastStream<T> GetStream<T>(BroadcastStreamId streamId)
        {
            // The serializer and the BroadcastStream are made anew on each call, so two calls with
            // the same id return separate stream objects.
            var serializer = GrainContext.ActivationServices.GetRequiredService<Serializer>();
            return new BroadcastStream<T>(GrainFactory, serializer, streamId);
        }

        /// <summary>
        /// Unwrap returns the inner task, so the caller waits for the grain call and not just for
        /// its start.
        /// </summary>
        private Task<T> ScheduleAsync<T>(Func<IGrainFactory, Task<T>> fn)
            => Task.Factory.StartNew(
                () => fn(GrainFactory),
                CancellationToken,
                TaskCreationOptions.None,
                TaskScheduler)
            .Unwrap();

        /// <summary>
        /// Orleans keeps RequestContext per asynchronous flow, so these ids reach grain calls made
        /// later in the same flow, and a later Set with the same key replaces them.
        /// </summary>
        public void SetRequestContext()
        {
            var pipelineContextId = new PipelineContextId
            {
                JobId = JobId,
                OperatorId = TopologyOperatorId,
                PipelineId = TopologyId
            };

            Orleans.Runtime.RequestContext.Set(
                Constants.PipelineRequestContext, pipelineContextId);
        }
    }
}
