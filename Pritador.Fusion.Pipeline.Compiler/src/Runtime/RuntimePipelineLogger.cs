/*
 * Adapts the standard ILogger interface to pipeline alerts for one operator. Critical, Error,
 * Warning and Information messages become alerts of matching severity on the operator context,
 * while Debug and Trace messages raise no alert. A Critical message also sets FatalErrorRaised,
 * which the operator extension methods check in order to skip the operator from then on.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;

using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime
{
    public class RuntimePipelineLogger : ILogger, IDisposable
    {
        private IPipelineOperatorContext _context = null!;
        private ILogger _logger = null!;

        public RuntimePipelineLogger(IPipelineOperatorContext context, ILogger logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Set once the operator raised a fatal error (a Critical message): the runtime runs it no more.
        /// </summary>
        public bool FatalErrorRaised { get; private set; }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The formatter gets no exception, so the alert text is the formatted message alone;
            // the exception goes only to the inner logger.
            var message = formatter(state, default);

            if (exception is not null)
                _logger.LogError(exception, message);

            switch (logLevel)
            {
                case LogLevel.Critical:
                    FatalErrorRaised = true;
                    _context.Alert(PipelineAlertSeverity.Critical, message);
                    break;

                case LogLevel.Error:
                    _context.Alert(PipelineAlertSeverity.Error, message);
                    break;

                case LogLevel.Warning:
                    _context.Alert(PipelineAlertSeverity.Warning, message);
                    break;

                case LogLevel.Information:
                    _context.Alert(PipelineAlertSeverity.Information, message);
                    break;
            }
        }

        /// <summary>
        /// Always true, so every call reaches Log, and the switch there is the only level filter.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Scopes carry no state, and Dispose on the returned logger does nothing.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
            => this;

        public void Dispose()
        {
        }
    }
}
