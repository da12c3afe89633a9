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

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "9.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class Proxy_ISystemGrainService : global::Orleans.Runtime.GrainReference, global::Pritador.Fusion.Infrastructure.Grains.ISystemGrainService
    {
        public Proxy_ISystemGrainService(
            global::Orleans.Runtime.GrainReferenceShared arg0,
            global::Orleans.Runtime.IdSpan arg1) : base(
            arg0,
            arg1)
        {
        }
    }
}
#pragma warning restore 1591, 1573, 451, 1591
