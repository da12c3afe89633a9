/*
 * Copies chosen rows, one at a time, from an existing Apache Arrow array into a new array of the
 * same type. The constructor picks a typed helper from the source array's type id and points it at
 * that array. Callers then pass row indexes to AppendRowValue and call BuildArray to get the
 * result. Each helper holds one builder and the current source array. SetNewArray swaps the source
 * without touching the builder, so rows from several arrays of the same type can be gathered into
 * one output, and null rows stay null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;

namespace Pritador.Arrow
{
    public class AppendHelper
    {
        /// <summary>
        /// The one typed helper picked in the constructor. Every public method forwards to it, so
        /// the element type it handles stays fixed for the life of this object.
        /// </summary>
        private readonly IAppender _appender;

        /// <summary>
        /// The untyped face of the typed helpers, so the outer class can hold any of them in one
        /// field and drive them alike.
        /// </summary>
        interface IAppender
        {
            void Append(int row);
            IArrowArray BuildFunc();
            
            void ClearArray();
            void SetNewArray(IArrowArray array);
        }
        /// <summary>
        /// Shared state and null handling for the typed helpers. The derived constructors supply
        /// AppendValue and AppendNull, and this base supplies TestNull. Array stays null until
        /// SetNewArray runs, so Append before that fails when TestNull reads it. The outer
        /// constructor always calls SetNewArray right after creating a helper.
        /// </summary>
        abstract class ArrayHelper<TArr, TArrBuilder> where TArr : Apache.Arrow.Array
        {
            protected readonly TArrBuilder Builder;
            /// <summary>
            /// The current source array. The lambdas read this field each time they run, so after
            /// SetNewArray they read from the new array without being rebuilt.
            /// </summary>
            protected TArr Array;

            protected ArrayHelper(TArrBuilder builder)
            {
                Builder = builder;
                
                // Reads Array when called, not when built, so it tests rows of whichever array was
                // set last.
                TestNull = row => Array.IsNull(row);
            }

            protected Action<int> AppendValue { get; set; }
            protected Action AppendNull { get; set; }
            protected Func<int, bool> TestNull { get; set; }
            
            /// <summary>
            /// Copies one row of the current source into the builder, as a null or as its value.
            /// Example: source [5, null, 7], then Append(1) and Append(2) leave the builder holding
            /// [null, 7].
            /// </summary>
            public void Append(int row)
            {
                // The null test must come first: the value lambdas call GetValueOrDefault, which
                // would turn a null row into 0 or false instead of a null.
                if (TestNull(row))
                {
                    AppendNull();
                    return;
                }
                AppendValue(row);
            }
        }

        
        //https://arrow.apache.org/docs/6.0/csharp/api/Apache.Arrow.Builder.html?highlight=arrayappend
        public AppendHelper(IArrowArray array)
        {
            // Choose the typed helper from the source's Arrow type id; only the types listed below
            // are handled.
            switch (array.Data.DataType.TypeId)
            {
                case ArrowTypeId.Boolean:
                    _appender = new BooleanHelper();
                    break;
                case ArrowTypeId.UInt8:
                    _appender = new UInt8Helper();
                    break;
                case ArrowTypeId.UInt16:
                    _appender = new UInt16Helper();
                    break;
                case ArrowTypeId.UInt32:
                    _appender = new UInt32Helper();
                    break;
                case ArrowTypeId.UInt64:
                    _appender = new UInt64Helper();
                    break;
                case ArrowTypeId.Int8:
                    _appender = new Int8Helper();
                    break;
                case ArrowTypeId.Int16:
                    _appender = new Int16Helper();
                    break;
                case ArrowTypeId.Int32:
                    _appender = new Int32Helper();
                    break;
                case ArrowTypeId.Int64:
                    _appender = new Int64Helper();
                    break;
                case ArrowTypeId.Float:
                    _appender = new FloatHelper();
                    break;
                case ArrowTypeId.Double:
                    _appender = new DoubleHelper();
                    break;
                case ArrowTypeId.String:
                    _appender = new StringHelper();
                    break;
                case ArrowTypeId.Date32:
                    _appender = new Date32Helper();
                    break;
                case ArrowTypeId.Date64:
                    _appender = new Date64Helper();
                    break;
                
                // The builder is built from the source's own TimestampType, so the output array
                // has the same timestamp type as the source.
                case ArrowTypeId.Timestamp:
                    _appender = new TimestampHelper((TimestampType)array.Data.DataType);
                    break;

                case ArrowTypeId.Binary:
                    _appender = new BinaryHelper();
                    break;
                
                // Any type id not listed above is rejected here, before any helper exists.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Make the constructor's array the first source, so rows can be appended at once.
            _appender.SetNewArray(array);
        }

        /// <summary>
        /// The new array must be of the same concrete type as the one given to the constructor, or
        /// the cast inside the helper throws. Rows already appended stay in the builder.
        /// </summary>
        public void SetNewArray(IArrowArray array) => _appender.SetNewArray(array);
        /// <summary>
        /// Empties the builder only; the current source array is kept.
        /// </summary>
        public void ClearArray() => _appender.ClearArray();
        /// <summary>
        /// rowIndex is a position in the current source array, not in the output.
        /// </summary>
        public void AppendRowValue(int rowIndex) => _appender.Append(rowIndex);
        /// <summary>
        /// Builds the output from everything appended since the builder was last cleared.
        /// </summary>
        public IArrowArray BuildArray() => _appender.BuildFunc();

        /// <summary>
        /// Each typed helper below follows the same pattern: its constructor makes a builder for
        /// its type and sets how one value or a null is appended, and SetNewArray casts the source
        /// to its array type.
        /// </summary>
        private class BooleanHelper : ArrayHelper<BooleanArray, BooleanArray.Builder>, IAppender
        {
            public BooleanHelper() 
                : base(new BooleanArray.Builder())
            {
                // GetValueOrDefault never falls back to its default here, because Append has
                // already sent null rows to AppendNull.
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            /// <summary>
            /// The cast throws if the array is not a BooleanArray.
            /// </summary>
            public void SetNewArray(IArrowArray array) => Array = (BooleanArray)array;
        }

        private class UInt8Helper: ArrayHelper<UInt8Array, UInt8Array.Builder>, IAppender
        {
            public UInt8Helper() 
                : base(new UInt8Array.Builder())
            {
                // Same shape as the boolean case; only the array and builder types differ.
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (UInt8Array)array;
        }
        private class UInt16Helper: ArrayHelper<UInt16Array, UInt16Array.Builder>, IAppender
        {
            public UInt16Helper() 
                : base(new UInt16Array.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (UInt16Array)array;
        }
        private class UInt32Helper: ArrayHelper<UInt32Array, UInt32Array.Builder>, IAppender
        {
            public UInt32Helper() 
                : base(new UInt32Array.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (UInt32Array)array;
        }
        private class UInt64Helper: ArrayHelper<UInt64Array, UInt64Array.Builder>, IAppender
        {
            public UInt64Helper() 
                : base(new UInt64Array.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (UInt64Array)array;
        }

        private class Int8Helper : ArrayHelper<Int8Array, Int8Array.Builder>, IAppender
        {
            public Int8Helper() 
                : base(new Int8Array.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (Int8Array)array;
        }
        private class Int16Helper : ArrayHelper<Int16Array, Int16Array.Builder>, IAppender
        {
            public Int16Helper() 
                : base(new Int16Array.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (Int16Array)array;
        }
        private class Int32Helper : ArrayHelper<Int32Array, Int32Array.Builder>, IAppender
        {
            /// <summary>
            /// Signed integer helpers copy the raw value unchanged.
            /// </summary>
            public Int32Helper() 
                : base(new Int32Array.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (Int32Array)array;
        }
        private class Int64Helper : ArrayHelper<Int64Array, Int64Array.Builder>, IAppender
        {
            public Int64Helper() 
                : base(new Int64Array.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (Int64Array)array;
        }


        private class FloatHelper : ArrayHelper<FloatArray, FloatArray.Builder>, IAppender
        {
            public FloatHelper() 
                : base(new FloatArray.Builder())
            {
                // Float and double values are copied as they are, including NaN.
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (FloatArray)array;
        }

        private class DoubleHelper : ArrayHelper<DoubleArray, DoubleArray.Builder>, IAppender
        {
            public DoubleHelper() 
                : base(new DoubleArray.Builder())
            {
                AppendValue = row => Builder.Append(Array.GetValue(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (DoubleArray)array;
        }
        
        private class StringHelper : ArrayHelper<StringArray, StringArray.Builder>, IAppender
        {
            public StringHelper() 
                : base(new StringArray.Builder())
            {
                // The row's bytes are read as UTF-8 text and the resulting string is appended to
                // the builder.
                AppendValue = row =>Builder.Append(Array.GetStringSafe(row, System.Text.Encoding.UTF8));
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (StringArray)array;
        }

        private class Date32Helper : ArrayHelper<Date32Array, Date32Array.Builder>, IAppender
        {
            public Date32Helper() 
                : base(new Date32Array.Builder())
            {
                // The value passes through DateTimeOffset on its way from the source to the
                // builder.
                AppendValue = row => Builder.Append(Array.GetDateTimeOffset(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (Date32Array)array;
        }

        private class Date64Helper : ArrayHelper<Date64Array, Date64Array.Builder>, IAppender
        {
            public Date64Helper() 
                : base(new Date64Array.Builder())
            {
                // Same route as Date32, through DateTimeOffset, into a Date64 builder.
                AppendValue = row => Builder.Append(Array.GetDateTimeOffset(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (Date64Array)array;
        }

        private class TimestampHelper : ArrayHelper<TimestampArray, TimestampArray.Builder>, IAppender
        {
            public TimestampHelper(TimestampType type) 
                : base(new TimestampArray.Builder(type))
            {
                // GetTimestamp gives a nullable DateTimeOffset, and the builder stores it using
                // the type passed to the constructor.
                AppendValue = row => Builder.Append(Array.GetTimestamp(row).GetValueOrDefault());
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            public void SetNewArray(IArrowArray array) => Array = (TimestampArray)array;
        }

        private class BinaryHelper : ArrayHelper<Apache.Arrow.BinaryArray, Apache.Arrow.BinaryArray.Builder>, IAppender
        {
            public BinaryHelper() 
                : base(new Apache.Arrow.BinaryArray.Builder())
            {
                // The builder is given the row's bytes as they are, with no text decoding.
                AppendValue = row => Builder.Append(Array.GetBytes(row));
                AppendNull = () => Builder.AppendNull();
            }
            
            public IArrowArray BuildFunc() => Builder.Build();
            
            public void ClearArray() => Builder.Clear();
            /// <summary>
            /// The fully qualified name marks this as Apache.Arrow's BinaryArray; the cast throws
            /// for any other array type.
            /// </summary>
            public void SetNewArray(IArrowArray array) => Array = (Apache.Arrow.BinaryArray)array;
        }
    }
}
