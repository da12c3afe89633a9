#pragma warning disable 1591, 1573, 451, 1591

#region Suppress warnings for generated code

// ReSharper disable RedundantUsingDirective
// ReSharper disable RedundantNameQualifier
// ReSharper disable SuggestUseVarKeywordEvident
// ReSharper disable SuggestUseVarKeywordEvident
// ReSharper disable InvalidXmlDocComment
// ReSharper disable InconsistentNaming
#pragma warning disable CS8669
#pragma warning disable CS0612

// ReSharper disable ArrangeObjectCreationWhenTypeEvident
#endregion

namespace OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains
{
    using global::Pritador.Fusion.Infrastructure.Grains;
    using global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain;
    using global::OrleansCodeGen.Orleans;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "9.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class Codec_Invokable_IAlertManagerGrain_GrainReference_05ABCFDE : global::Orleans.Serialization.Codecs.IFieldCodec<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE>
    {
        private readonly global::System.Type _codecFieldType = typeof(global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE);

        private readonly global::System.Type _type0 = typeof(global::System.Nullable<global::System.DateTime>);

        private readonly global::Orleans.Serialization.Codecs.NullableCodec<global::System.DateTime> _codec0;

        public Codec_Invokable_IAlertManagerGrain_GrainReference_05ABCFDE(
            global::Orleans.Serialization.Serializers.ICodecProvider codecProvider)
        {
            _codec0 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::Orleans.Serialization.Codecs.NullableCodec<global::System.DateTime>>(
                this,
                codecProvider);
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Serialize<TBufferWriter>(
            ref global::Orleans.Serialization.Buffers.Writer<TBufferWriter> writer,
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE
                instance) where TBufferWriter : global::System.Buffers.IBufferWriter<byte>
        {
            _codec0.WriteField(ref writer, 0, _type0, instance.arg0);
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Deserialize<TReaderInput>(
            ref global::Orleans.Serialization.Buffers.Reader<TReaderInput> reader,
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE
                instance)
        {
            uint fieldId = 0;
            global::Orleans.Serialization.WireProtocol.Field header = default;
            global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
            if (!header.IsEndBaseOrEndObject)
            {
                fieldId += header.FieldIdDelta;
                if (fieldId == 0)
                {
                    instance.arg0 = _codec0.ReadValue(ref reader, header);
                    global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
                }

                global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.ConsumeEndBaseOrEndObject(ref reader, ref header);
            }
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void WriteField<TBufferWriter>(
            ref global::Orleans.Serialization.Buffers.Writer<TBufferWriter> writer,
            uint fieldIdDelta,
            global::System.Type expectedType,
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE
                value) where TBufferWriter : global::System.Buffers.IBufferWriter<byte>
        {
            if (value is null)
            {
                global::Orleans.Serialization.Codecs.ReferenceCodec.WriteNullReference(ref writer, fieldIdDelta);
                return;
            }

            // Mark value field as handled to avoid null reference marker, which is redundant in this case.
            global::Orleans.Serialization.Codecs.ReferenceCodec.MarkValueField(writer.Session);

            writer.WriteStartObject(fieldIdDelta, expectedType, _codecFieldType);
            this.Serialize(ref writer, value);
            writer.WriteEndObject();
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE ReadValue<TReaderInput>(
            ref global::Orleans.Serialization.Buffers.Reader<TReaderInput> reader,
            global::Orleans.Serialization.WireProtocol.Field field)
        {
            if (field.IsReference)
            {
                return global::Orleans.Serialization.Codecs.ReferenceCodec.ReadReference<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE, TReaderInput>(ref reader, field);
            }

            field.EnsureWireTypeTagDelimited();
            var result = new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE();

            // Record that the field is to be deserialized using the provided codec to deserialize the remainder of the object.
            global::Orleans.Serialization.Codecs.ReferenceCodec.MarkValueField(reader.Session);

            this.Deserialize(ref reader, result);
            return result;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "9.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class Copier_Invokable_IAlertManagerGrain_GrainReference_05ABCFDE : global::Orleans.Serialization.Cloning.IDeepCopier<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE>
    {
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE
            DeepCopy(
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE
                original,
            global::Orleans.Serialization.Cloning.CopyContext context)
        {
            if (original is null) return null;
            return new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_05ABCFDE() { arg0 = original.arg0, arg1 = original.arg1 };
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "9.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class Codec_Invokable_IAlertManagerGrain_GrainReference_71250B6C : global::Orleans.Serialization.Codecs.IFieldCodec<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C>
    {
        private readonly global::System.Type _codecFieldType = typeof(global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C);

        private readonly global::System.Type _type0 = typeof(global::Orleans.Concurrency.Immutable<global::Pritador.Fusion.Infrastructure.Domain.Alert>);

        private readonly global::OrleansCodeGen.Orleans.Concurrency.Codec_Immutable<global::Pritador.Fusion.Infrastructure.Domain.Alert> _codec0;

        public Codec_Invokable_IAlertManagerGrain_GrainReference_71250B6C(
            global::Orleans.Serialization.Serializers.ICodecProvider codecProvider)
        {
            _codec0 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::OrleansCodeGen.Orleans.Concurrency.Codec_Immutable<global::Pritador.Fusion.Infrastructure.Domain.Alert>>(
                this,
                codecProvider);
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Serialize<TBufferWriter>(
            ref global::Orleans.Serialization.Buffers.Writer<TBufferWriter> writer,
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C
                instance) where TBufferWriter : global::System.Buffers.IBufferWriter<byte>
        {
            _codec0.WriteField(ref writer, 0, _type0, instance.arg0);
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Deserialize<TReaderInput>(
            ref global::Orleans.Serialization.Buffers.Reader<TReaderInput> reader,
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C
                instance)
        {
            uint fieldId = 0;
            global::Orleans.Serialization.WireProtocol.Field header = default;
            global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
            if (!header.IsEndBaseOrEndObject)
            {
                fieldId += header.FieldIdDelta;
                if (fieldId == 0)
                {
                    instance.arg0 = _codec0.ReadValue(ref reader, header);
                    global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
                }

                global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.ConsumeEndBaseOrEndObject(ref reader, ref header);
            }
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void WriteField<TBufferWriter>(
            ref global::Orleans.Serialization.Buffers.Writer<TBufferWriter> writer,
            uint fieldIdDelta,
            global::System.Type expectedType,
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C
                value) where TBufferWriter : global::System.Buffers.IBufferWriter<byte>
        {
            if (value is null)
            {
                global::Orleans.Serialization.Codecs.ReferenceCodec.WriteNullReference(ref writer, fieldIdDelta);
                return;
            }

            // Mark value field as handled to avoid null reference marker, which is redundant in this case.
            global::Orleans.Serialization.Codecs.ReferenceCodec.MarkValueField(writer.Session);

            writer.WriteStartObject(fieldIdDelta, expectedType, _codecFieldType);
            this.Serialize(ref writer, value);
            writer.WriteEndObject();
        }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C ReadValue<TReaderInput>(
            ref global::Orleans.Serialization.Buffers.Reader<TReaderInput> reader,
            global::Orleans.Serialization.WireProtocol.Field field)
        {
            if (field.IsReference)
            {
                return global::Orleans.Serialization.Codecs.ReferenceCodec.ReadReference<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C, TReaderInput>(ref reader, field);
            }

            field.EnsureWireTypeTagDelimited();
            var result = new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C();

            // Record that the field is to be deserialized using the provided codec to deserialize the remainder of the object.
            global::Orleans.Serialization.Codecs.ReferenceCodec.MarkValueField(reader.Session);

            this.Deserialize(ref reader, result);
            return result;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "9.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class Copier_Invokable_IAlertManagerGrain_GrainReference_71250B6C : global::Orleans.Serialization.Cloning.IDeepCopier<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C>
    {
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C
            DeepCopy(
            global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C
                original,
            global::Orleans.Serialization.Cloning.CopyContext context)
        {
            if (original is null) return null;
            return new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_IAlertManagerGrain_GrainReference_71250B6C() { arg0 = original.arg0, arg1 = original.arg1 };
        }
    }
}
#pragma warning restore 1591, 1573, 451, 1591
