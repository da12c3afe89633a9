/*
 * Maps an Arrow array's concrete type to a short readable name. A caller has the array accept this
 * visitor and then reads Type. Each supported overload stores a fixed label.
 */
using Apache.Arrow;

namespace Pritador.Arrow;

internal class ReadableArrowArrayTypeVisitor
    : IArrowArrayVisitor<UInt8Array>,
      IArrowArrayVisitor<UInt16Array>,
      IArrowArrayVisitor<UInt32Array>,
      IArrowArrayVisitor<UInt64Array>,
      IArrowArrayVisitor<BooleanArray>,
      IArrowArrayVisitor<Int8Array>,
      IArrowArrayVisitor<Int16Array>,
      IArrowArrayVisitor<Int32Array>,
      IArrowArrayVisitor<Int64Array>,
      IArrowArrayVisitor<DoubleArray>,
      IArrowArrayVisitor<StringArray>,
      IArrowArrayVisitor<FloatArray>,
      IArrowArrayVisitor<BinaryArray>,
      IArrowArrayVisitor<Date32Array>,
      IArrowArrayVisitor<Date64Array>,
      IArrowArrayVisitor<ListArray>,
      IArrowArrayVisitor<StructArray>,
      IArrowArrayVisitor<TimestampArray>,
      IArrowArrayVisitor<UnionArray>
{
    /// <summary>
    /// Null until the first Visit runs. A reused instance keeps its last label, including after an
    /// unsupported array has thrown.
    /// </summary>
    public string Type { get; private set; }

    public ReadableArrowArrayTypeVisitor()
    {
    }

    /// <summary>
    /// Any array type not listed above lands in this fallback and throws NotSupportedException.
    /// </summary>
    public void Visit(IArrowArray array) => throw new NotSupportedException();

    public void Visit(UInt8Array array) => this.Type = "UInt8";
    public void Visit(UInt16Array array) => this.Type = "UInt16";
    public void Visit(UInt32Array array) => this.Type = "UInt32";
    public void Visit(UInt64Array array) => this.Type = "UInt64";
    public void Visit(BooleanArray array) => this.Type = "Boolean";
    public void Visit(Int8Array array) => this.Type = "Int8";
    public void Visit(Int16Array array) => this.Type = "Int16";
    public void Visit(Int32Array array) => this.Type = "Int32";
    public void Visit(Int64Array array) => this.Type = "Int64";
    public void Visit(DoubleArray array) => this.Type = "Double";
    /// <summary>
    /// StringArray has its own overload, so it reads String rather than Binary, even though it
    /// derives from BinaryArray.
    /// </summary>
    public void Visit(StringArray array) => this.Type = "String";
    public void Visit(FloatArray array) => this.Type = "Float";
    public void Visit(BinaryArray array) => this.Type = "Binary";
    public void Visit(Date32Array array) => this.Type = "Date32";
    public void Visit(Date64Array array) => this.Type = "Date64";
    /// <summary>
    /// Nested types get one label with no child type, so a list of strings and a list of ints both
    /// read as List.
    /// </summary>
    public void Visit(ListArray array) => this.Type = "List";
    public void Visit(StructArray array) => this.Type = "Struct";
    public void Visit(TimestampArray array) => this.Type = "Timestamp";
    public void Visit(UnionArray array) => this.Type = "Union";
}
