namespace Pritador.Cip;

/// <summary>
/// An encoded path (EPATH): a sequence of segments, each led by a header byte whose top three
/// bits give the segment type. Read it with <see cref="CipPathReader"/>.
/// </summary>
public readonly ref struct CipPath
{
    public CipPath(ReadOnlySpan<byte> epath)
    {
        Bytes = epath;
    }

    internal ReadOnlySpan<byte> Bytes { get; }
}
