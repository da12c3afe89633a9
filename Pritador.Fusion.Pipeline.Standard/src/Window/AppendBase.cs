/*
 * Provides the shared append path for window operators. Under the state lock it loads
 * ConcatOperator.State, passes non-empty batches to the subclass AppendAsync, and for an empty
 * batch only checks the subclass emit condition. Subclasses can use TryEmitAsync and
 * EmitDataAsync; EmitDataAsync builds the buffered batch, emits it and commits the state.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard.Window;

public abstract class AppendBase: IWindowAppender
{
    protected class AppendContext
    {
        public AppendContext(ConcatOperator.State state, IPipelineOperatorContext pipelineOperatorContext, IPipelineStateContext pipelineStateContext)
        {
            State = state;
            PipelineContext = pipelineOperatorContext;
            StateContext = pipelineStateContext;
        }

        public ConcatOperator.State State { get; }
        public IPipelineOperatorContext PipelineContext { get; }
        public IPipelineStateContext StateContext { get; }

        public async Task CommitStateAsync()
        {
            await StateContext.CommitAsync(State);
        }
    }

    protected abstract Task AppendAsync(AppendContext context, RecordBatch data);
    protected abstract bool CheckEmitConditions(ConcatOperator.State state);

    public async Task AppendAsync(RecordBatch data, IPipelineOperatorContext pipelineOperatorContext)
    {
        await pipelineOperatorContext.LockAsync(async stateContext =>
        {
            var state = await stateContext.GetAsync<ConcatOperator.State>();

            // LastEmitTime starts at the first batch and is committed right away, so time spans
            // are measured from the window's first batch.
            if (state.LastEmitTime == DateTime.MinValue)
            {
                state.LastEmitTime = DateTime.UtcNow;
                await stateContext.CommitAsync(state);
            }

            var context = new AppendContext(state, pipelineOperatorContext, stateContext);

            // An empty batch adds nothing but can still flush a window whose emit condition is
            // met.
            if (data.IsEmpty())
            {
                await TryEmitAsync(context);
            }
            else
            {
                await AppendAsync(context, data);
            }
        });
    }

    protected async Task TryEmitAsync(AppendContext context)
    {
        if (CheckEmitConditions(context.State))
        {
            await EmitDataAsync(context);
        }
    }

    /// <summary>
    /// Resets LastEmitTime to now and commits the state after emitting.
    /// </summary>
    protected static async Task EmitDataAsync(AppendContext context)
    {
        // A null result is emitted on the NoData selector.
        var emitData = context.State.BuildRecordBatch();
        context.State.LastEmitTime = DateTime.UtcNow;
        await context.PipelineContext.EmitAsync(emitData, emitData != null ? ConcatOperator.Selector.Success : ConcatOperator.Selector.NoData);
        await context.StateContext.CommitAsync(context.State);
    }
}
