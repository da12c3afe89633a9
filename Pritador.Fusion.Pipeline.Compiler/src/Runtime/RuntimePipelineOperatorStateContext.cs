/*
 * Keeps one state object in memory for an operator: GetAsync creates a new T on first read,
 * CommitAsync replaces it, and both return tasks that have already completed.
 */
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Compiler.Runtime
{
    public class RuntimePipelineOperatorStateContext : IPipelineStateContext
    {
        private object _state;

        public Task<T> GetAsync<T>() where T: new ()
        {
            if (_state == null)
            {
                _state = new T();
            }

            return Task.FromResult(((T)_state));
        }

        public Task CommitAsync<T>(T state)
        {
            _state = state;
            return Task.CompletedTask;
        }
    }
}
