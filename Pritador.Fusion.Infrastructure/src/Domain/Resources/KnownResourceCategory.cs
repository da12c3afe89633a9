/*
 * Fixed GUID strings that identify built-in resource categories. Because they are const, their
 * values are compiled into callers, so changing one means rebuilding those callers.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Resources;

public static class KnownResourceCategory
{
    public const string Database = "7628f8d0-9ee7-4014-b13e-c4aa4a70cf12";
    public const string Plc = "90dd1485-fdd3-4311-a646-418cf36979a0";
    public const string WebService = "3f8e3bb9-d43e-4c8a-bc8c-524fa170876f";
    public const string Email = "8fcf268c-3ec6-44f5-be73-7d2e629ae1a7";
    public const string FileStorage = "b25f8692-1432-4b85-b6c7-67f731f07465";
}
