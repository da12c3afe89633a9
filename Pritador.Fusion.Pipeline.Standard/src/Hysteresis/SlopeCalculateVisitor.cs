/*
 * Computes the change between one row of a numeric Arrow array and a previous value held in a
 * HysteresisOperator.ValueHolder. CalculateSlope stores the row and holder in fields, then calls
 * Accept so Arrow dispatches to the Visit overload for the array's concrete type. That overload
 * reads the cell and hands it to a SetSlope overload, which writes _slope for CalculateSlope to
 * return. Inputs and result travel through instance fields, so calls on one instance must not
 * overlap.
 */
using Apache.Arrow;
using System;

namespace Pritador.Fusion.Pipeline.Standard.Hysteresis
{
    public class SlopeCalculateVisitor :
        IArrowArrayVisitor<Int8Array>,
        IArrowArrayVisitor<Int16Array>,
        IArrowArrayVisitor<Int32Array>,
        IArrowArrayVisitor<Int64Array>,
        IArrowArrayVisitor<UInt8Array>,
        IArrowArrayVisitor<UInt16Array>,
        IArrowArrayVisitor<UInt32Array>,
        IArrowArrayVisitor<UInt64Array>,
        IArrowArrayVisitor<FloatArray>,
        IArrowArrayVisitor<DoubleArray>
    {
        int     _row;
        HysteresisOperator.ValueHolder  _valueHolder;
        double  _slope;

        public double CalculateSlope(IArrowArray array, int row, HysteresisOperator.ValueHolder valueHolder)
        {
            _row          = row;
            _valueHolder  = valueHolder ?? throw new ArgumentNullException(nameof(valueHolder));

            array.Accept(this);

            return _slope;
        }

        private void SetSlope(ulong value)
        {
            var prior = _valueHolder.UIn64Value;

            // Subtracting in ulong would wrap when the new value is smaller, so the difference is
            // taken the other way round and negated: prior 10, value 4 gives (10 - 4) * -1.0 = -6.
            if(prior > value)
            {
                _slope = (prior - value) * -1.0;
            }
            else
            {
                _slope = value - prior;
            }
        }

        /// <summary>
        /// Int8, Int16 and Int32 values widen to long, and so do UInt8, UInt16 and UInt32 values,
        /// because C# overload resolution prefers long over ulong; only UInt64 arrays take the
        /// ulong path and read UIn64Value.
        /// </summary>
        private void SetSlope(long value)
        {
            _slope = value - _valueHolder.Int64Value;
        }


        private void SetSlope(double value)
        {
            _slope = value - _valueHolder.Float64;
        }

        public void Visit(Int8Array array)      
        { 
            // A null cell makes !.Value throw InvalidOperationException.
            SetSlope(array.GetValue(_row)!.Value);
        }

        public void Visit(Int16Array array)     
        { 
            SetSlope(array.GetValue(_row)!.Value);
        }

        public void Visit(Int32Array array)     
        { 
            SetSlope(array.GetValue(_row)!.Value);
        }

        public void Visit(Int64Array array)     
        { 
            SetSlope(array.GetValue(_row)!.Value);
        }

        public void Visit(UInt8Array array)     
        { 
            SetSlope(array.GetValue(_row)!.Value); 
        }

        public void Visit(UInt16Array array)    
        { 
            SetSlope(array.GetValue(_row)!.Value); 
        }

        public void Visit(UInt32Array array)    
        { 
            SetSlope(array.GetValue(_row)!.Value); 
        }

        public void Visit(UInt64Array array)    
        { 
            SetSlope(array.GetValue(_row)!.Value);
        }

        public void Visit(FloatArray array)     
        { 
            SetSlope(array.GetValue(_row)!.Value);
        }

        public void Visit(DoubleArray array)    
        { 
            SetSlope(array.GetValue(_row)!.Value);
        }

        public void Visit(IArrowArray array)    
        { 
            // Array types with no typed overload above, such as strings or booleans, end up here.
            throw new NotImplementedException(); 
        }
    }
}
