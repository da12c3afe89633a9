/*
 * Kinds of table entry; Table starts at 0, and Unknown is explicitly -1.
 */
namespace Pritador.Fusion.Pipeline.Database.Models;

public enum TableType : int
{
    Table = 0,
    View,
    StoredProcedure,
    Unknown = -1
}
