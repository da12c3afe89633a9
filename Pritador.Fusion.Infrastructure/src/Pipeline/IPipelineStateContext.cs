/*
 * Typed state access used inside a lock; GetAsync requires T to have a parameterless constructor.
 */
using System.Threading.Tasks;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public interface IPipelineStateContext
{
    Task<T> GetAsync<T>() where T : new();
    Task CommitAsync<T>(T state);
}
