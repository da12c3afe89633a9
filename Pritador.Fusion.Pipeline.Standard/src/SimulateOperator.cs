/*
 * Generates synthetic numeric signals as Arrow double columns. Each ExecuteAsync call ignores the
 * incoming batch's contents and emits one batch with PeriodMilliseconds rows per configured
 * column, one row per millisecond step. A step counter held in the context's locked state storage
 * advances by the period on every call, so successive batches continue the waveform where the last
 * one ended. Each column's mode selects a generator from a table built in the constructor; random
 * columns draw from per-column Random instances created in InitializeAsync, seeded when a seed is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class SimulateOperator : BasePipelineOperator
{
    public enum Mode
    {
        Constant = 0,
        Sin = 1,
        SawTooth = 2,
        Triangle = 3,
        Square = 4,
        Linear = 5,
        Random = 6
    }

    public enum Selector
    {
        Success = 0
    }

    public class Options
    {
        public IEnumerable<Column>? Columns { get; set; }
        /// <summary>
        /// Serves as both the number of rows per batch and the amount the stored step counter
        /// advances per call.
        /// </summary>
        public int PeriodMilliseconds { get; set; }
    }

    public class Column
    {
        public string? Name { get; set; }
        public Mode GeneratorMode { get; set; }
        public double Amplitude { get; set; } // for: Sin, SawTooth, Triangle, Square
        public double FrequencyHertz { get; set; } // for: Sin, SawTooth, Triangle, Square
        public double VerticalOffset { get; set; } // for: Constant, Sin, SawTooth, Triangle, Square
        /// <summary>
        /// Measured in steps, which are milliseconds; it shifts every step of the column, including
        /// for Linear.
        /// </summary>
        public int PhaseOffset { get; set; } // for: Sin, SawTooth, Triangle, Square, Linear
        public double Slope { get; set; } // for: Linear
        public double RandomMin { get; set; } // for: Random
        public double RandomMax { get; set; } // for: Random
        public int? RandomSeed { get; set; } // for: Random

        public double ApplyVerticalOffset(double value)
        {
            return value + VerticalOffset;
        }

        public double ApplyAmplitude(double value)
        {
            return value * Amplitude;
        }

        public double GetCyclesPerMillisecond()
        {
            // Cycles per millisecond, matching steps of 1 ms.
            // Example: 2 Hz gives 0.002, so one cycle spans 500 steps.
            return FrequencyHertz / 1000.0;
        }
    }

    /// <summary>
    /// Persisted through the context's state storage so the step position survives between calls.
    /// </summary>
    public class State
    {
        public long CurrentStep;
    }

    private Options _options = null!;

    /// <summary>
    /// Every Mode member has an entry; a configured numeric mode outside the enum would throw
    /// KeyNotFoundException when data is generated.
    /// </summary>
    private readonly IReadOnlyDictionary<Mode, Func<Column, long, double>> _generationOperations;
    /// <summary>
    /// Keyed by column name, which InitializeAsync requires to be unique, so each random column
    /// keeps its own sequence across batches.
    /// </summary>
    private IDictionary<string, Random> _randomGenerators = new Dictionary<string, Random>();

    public SimulateOperator()
    {
        _generationOperations = new Dictionary<Mode, Func<Column, long, double>>()
        {
            { Mode.Constant, GenerateConstant },
            { Mode.Sin, GenerateSin },
            { Mode.SawTooth, GenerateSawTooth },
            { Mode.Triangle, GenerateTriangle },
            { Mode.Square, GenerateSquare },
            { Mode.Linear, GenerateLinear },
            { Mode.Random, GenerateRandom },
        };
    }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();

        if (_options.PeriodMilliseconds <= 0)
        {
            context.FatalError("Duration must be greater than zero");
            return Task.CompletedTask;
        }

        if (_options.Columns == null || !_options.Columns.Any())
        {
            context.FatalError("No columns defined");
            return Task.CompletedTask;
        }

        if (_options.Columns.Any(x => string.IsNullOrWhiteSpace(x.Name)))
        {
            context.FatalError("All columns must have a name");
            return Task.CompletedTask;
        }

        // Distinct uses ordinal, case-sensitive comparison, so "Value" and "value" count as
        // different names.
        if (_options.Columns.Select(x => x.Name).Distinct().Count() != _options.Columns.Count())
        {
            context.FatalError("All columns must have a unique name");
            return Task.CompletedTask;
        }

        // create a random generator for each random column
        foreach (var column in _options.Columns.Where(x => x.GeneratorMode == Mode.Random))
        {
            _randomGenerators[column.Name!] = column.RandomSeed.HasValue ? new Random(column.RandomSeed.Value) : new Random();
        }

        return Task.CompletedTask;
    }

    public async override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Process columns...
        var rbBuilder = new RecordBatch.Builder();
        // Captured inside the lock and used after it, so generation runs outside the locked
        // section.
        long currentStep = 0;

        // lock state storage for atomic set
        await context.LockAsync(async ctx =>
        {
            // Reading the old value and committing old plus period inside one lock reserves the
            // range [old, old + period) for this call, so concurrent calls get non-overlapping
            // step ranges.
            var state = await ctx.GetAsync<State>();
            currentStep = state.CurrentStep;

            // increment
            state.CurrentStep += _options.PeriodMilliseconds;

            // commit
            await ctx.CommitAsync(state);
        });

        foreach (var column in _options.Columns!)
        {
            var waveData = GenerateData(column, _options.PeriodMilliseconds, currentStep);

            // The generator is lazy; the values are produced here when AppendRange enumerates it.
            rbBuilder.Append(column.Name!, false, x => x.Double(arr => arr.AppendRange(waveData)));
        }

        await context.EmitAsync(rbBuilder.Build(), Selector.Success);
    }

    /// <summary>
    /// Example: PhaseOffset 100, stepOffset 1000 and durationMs 500 produce steps 1100 to 1599,
    /// that is 500 values.
    /// </summary>
    private IEnumerable<double> GenerateData(Column column, int durationMs, long stepOffset)
    {
        var getValueAtTimeFunc = _generationOperations[column.GeneratorMode];

        var stepStart = column.PhaseOffset + stepOffset;
        var stepEnd = durationMs + stepStart;

        for (var i = stepStart; i < stepEnd; ++i)
        {
            yield return getValueAtTimeFunc.Invoke(column, i);
        }
    }

    private static double GenerateConstant(Column column, long step)
    {
        return column.VerticalOffset;
    }

    private static double GenerateLinear(Column column, long step)
    {
        // Amplitude and VerticalOffset are ignored; because the step keeps growing across batches,
        // so does the value. Example: step 1100 with Slope 0.5 gives 550.
        return step * column.Slope;
    }

    private static double GenerateSin(Column column, long step)
    {
        var value = Math.Sin(2 * Math.PI * step * column.GetCyclesPerMillisecond());
        value = column.ApplyAmplitude(value);
        value = column.ApplyVerticalOffset(value);
        return value;
    }

    private static double GenerateSawTooth(Column column, long step)
    {
        var t = step * column.GetCyclesPerMillisecond();
        // Range is [-1, 1) before scaling. Example: t = 0.25 gives 2 * (0.25 - 0) = 0.5; t = 0.5
        // gives 2 * (0.5 - 1) = -1, where the ramp restarts.
        var value = 2 * (t - Math.Floor(0.5 + t));

        value = column.ApplyAmplitude(value);
        value = column.ApplyVerticalOffset(value);
        return value;
    }

    private static double GenerateTriangle(Column column, long step)
    {
        var t = step * column.GetCyclesPerMillisecond();
        // Example: t = 0 gives -1, t = 0.25 gives 0 and t = 0.5 gives +1, so the wave bottoms at
        // whole cycles and peaks at half cycles.
        var value = 2 * Math.Abs(2.0 * (t - Math.Floor(t + 0.5))) - 1;

        value = column.ApplyAmplitude(value);
        value = column.ApplyVerticalOffset(value);
        return value;
    }

    private static double GenerateSquare(Column column, long step)
    {
        // 1. generate Sin
        var value = Math.Sin(2 * Math.PI * step * column.GetCyclesPerMillisecond());

        // 2. round to nearest w/ max outside bounds (+1 or -1)
        value = value > 0 ? Math.Ceiling(value) : Math.Floor(value);

        // 3. amplitude
        value = column.ApplyAmplitude(value);

        // 4. v-offset
        value += column.VerticalOffset;

        return value;
    }

    private double GenerateRandom(Column column, long step)
    {
        // The order of RandomMin and RandomMax does not matter. Example: min 10 and max 2 give
        // range 8 and smallest 2, so values fall in [2, 10) since NextDouble returns [0, 1).
        var range = Math.Abs(column.RandomMin - column.RandomMax);
        var smallest = Math.Min(column.RandomMin, column.RandomMax);

        return _randomGenerators[column.Name!].NextDouble() * range + smallest;
    }
}
