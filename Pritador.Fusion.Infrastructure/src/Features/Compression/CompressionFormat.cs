namespace Pritador.Fusion.Infrastructure.Features.Compression;

public enum CompressionFormat
{
    GZip,
    Deflate,
    Brotli
}
