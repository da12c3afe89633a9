using System;
using System.Collections.Generic;
using System.Linq;
using Apache.Arrow;

namespace Pritador.Arrow;

/// <summary>
/// フィールドと配列の組から <see cref="RecordBatch"/> を構築するビルダーです。
/// </summary>
public class RecordBatchBuilderEx
{
    /// <summary>
    /// Kept parallel to _arrays: the field at index i describes the array at index i.
    /// </summary>
    private readonly List<Field> _fields;

    private readonly List<IArrowArray> _arrays;

    /// <summary>
    /// <see cref="RecordBatchBuilderEx"/> クラスの新しいインスタンスを初期化します。
    /// </summary>
    public RecordBatchBuilderEx()
    {
        _fields = new List<Field>();
        _arrays = new List<IArrowArray>();
    }

    /// <summary>
    /// フィールド構築用のビルダーデリゲードを設定し、新しいフィールドを生成して配列に要素を追加します。
    /// </summary>
    /// <param name="field">フィールドの構成をデリゲードより指定する。</param>
    /// <param name="array">追加する <see cref="IArrowArray"/> インスタンス。</param>
    public RecordBatchBuilderEx Append(Action<Field.Builder> field, IArrowArray array)
    {
        var fieldBuilder = new Field.Builder();
        // The delegate fills in the name, type and so on before the field is built.
        field.Invoke(fieldBuilder);
        return Append(fieldBuilder.Build(), array);
    }

    /// <summary>
    /// フィールドと配列を追加します。
    /// </summary>
    /// <param name="field">追加する <see cref="Field"/>。</param>
    /// <param name="array">追加する <see cref="IArrowArray"/> インスタンス。</param>
    public RecordBatchBuilderEx Append(Field field, IArrowArray array)
    {
        _fields.Add(field);
        _arrays.Add(array);
        return this;
    }

    /// <summary>
    /// 追加されたフィールドと配列から <see cref="RecordBatch"/> を生成して返却します。
    /// </summary>
    public RecordBatch Build()
    {
        var schemaBuilder = new Schema.Builder();
        foreach (var field in _fields) schemaBuilder.Field(field);
        // Row count is the longest array's length; an empty builder makes Max throw
        // InvalidOperationException because there are no arrays.
        return new RecordBatch(schemaBuilder.Build(), _arrays, _arrays.Max(x => x.Length));
    }
}
