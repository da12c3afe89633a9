/*
 * Two enums: how a message source is identified, and which kind of unsolicited message it is.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

public enum SourceType
{
    Ip,
    ResourceId
}

public enum UnsolicitedMessageKind
{
    Unknown = 0,
    Generic = 1,
    DataTableWrite = 2
}
