/*
 * Provides type-test helpers for narrowing an IArrowArray to a concrete array class using the as
 * operator.
 */
using System.Runtime.CompilerServices;
using Apache.Arrow;

namespace Pritador.Arrow.Algorithms
{
    public static class CastAlgorithm
    {
        /// <summary>
        /// Returns false with a null result when the array is null or of another type.
        /// </summary>
        public static bool TryCast<TArray>(this IArrowArray array, out TArray? cast) where TArray : class,  IArrowArray
        {
            cast = array as TArray;
            return cast is not null;
        }

        /// <summary>
        /// Returns null rather than throwing when the type does not match.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TArray Cast<TArray>(this IArrowArray array) where TArray : class, IArrowArray => array as TArray;
    }
}
