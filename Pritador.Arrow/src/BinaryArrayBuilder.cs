/*
 * Builds an Arrow binary array by storing all element bytes in one value buffer and each element's
 * start position in an offset buffer. _offset counts the bytes written so far, so each new element
 * records it as its start. Span appends can either start an element or extend the latest one,
 * while stream appends always start one. Build then adds the final end offset and wraps both
 * buffers.
 */
using System;
using System.IO;
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Pritador.Arrow;

/// <summary>
/// ArrowBuffer を使用して Binary 型の配列を構築するビルダーです。
/// </summary>
public class BinaryArrayBuilder
{
    private readonly ArrowBuffer.Builder<byte> _values;

    private readonly ArrowBuffer.Builder<int> _offsets;

    private int _offset;

    private int _length;

    public BinaryArrayBuilder()
    {
        _values = new ArrowBuffer.Builder<byte>(8);
        _offsets = new ArrowBuffer.Builder<int>(8);
    }

    /// <summary>
    /// 指定されたバイト列を配列に追加します。
    /// </summary>
    /// <param name="values">追加するバイト列を表す <see cref="ReadOnlySpan{T}" /> 。</param>
    /// <param name="appendNew">現在のオフセットから新しい要素を開始するかどうか。</param>
    /// <returns>バイナリ配列ビルダーのインスタンス。</returns>
    public BinaryArrayBuilder Append(ReadOnlySpan<byte> values, bool appendNew)
    {
        foreach (var value in values) _values.Append(value);
        if (appendNew)
        {
            _offsets.Append(_offset);
            _length++;
        }

        // Advances even when extending an element, so the next start lands after these bytes.
        // Example: "ab" new, "c" not new, "de" new records starts 0 and 3.
        _offset += values.Length;
        return this;
    }

    /// <summary>
    /// 大容量入力ストリームを分割処理して <see cref="ReadOnlySpan{T}" /> 形式で追加します。
    /// </summary>
    /// <param name="stream">追加する入力ストリーム。</param>
    /// <returns>バイナリ配列ビルダーのインスタンス。</returns>
    public BinaryArrayBuilder Append(Stream? stream)
    {
        // A null stream adds no element.
        if (stream is null) return this;
        var buffer = new byte[8 * 1024];
        // The start is recorded before reading, so an empty stream still yields a zero-length
        // element.
        _offsets.Append(_offset);
        int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            var span = buffer.AsSpan(0, count);
            _values.Append(span);
            _offset += span.Length;
        }

        _length++;
        return this;
    }

    /// <summary>
    /// 構築されたバッファ群からバイナリ配列を生成して返却します。
    /// </summary>
    /// <returns>生成された <see cref="BinaryArray" /> インスタンス。</returns>
    public BinaryArray Build()
    {
        // Closes the last element: the example gives offsets 0, 3, 5, which read as "abc" and
        // "de". There is always one more offset than _length.
        _offsets.Append(_offset);

        var values = _values.Build(default);
        var offsets = _offsets.Build(default);
        // The empty validity buffer and a null count of 0 make every element read as non-null.
        var array = new ArrayData(
            BinaryType.Default, _length, 0, 0,
            new[] { ArrowBuffer.Empty, offsets, values }
        );
        return new BinaryArray(array);
    }
}
