/*
 * A generic asynchronous post-processing step for an item, taking extra untyped arguments.
 */
using System.Threading.Tasks;

namespace Dorveren.LN.Transfer
{
    public interface IPostProcessor<T>
    {
        Task<PostProcessResult> PostProcessAsync(T item, params object[] arguments);
    }
}
