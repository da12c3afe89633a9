// A stand-in for the NaCl.Core library (not served here): the Poly1305 tag size Pritador.Fusion.Pipeline.Cryptography's operators read.
namespace NaCl.Core;

public static class Poly1305
{
    public const int MAC_TAG_SIZE_IN_BYTES = 16;
}
