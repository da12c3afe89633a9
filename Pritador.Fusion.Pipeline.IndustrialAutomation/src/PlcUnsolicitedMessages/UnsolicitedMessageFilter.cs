using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

/// <summary>
///     Represents a filter for unsolicited messages.
/// </summary>
[GenerateSerializer]
public class UnsolicitedMessageFilter
{
    /// <summary>
    ///     Gets or sets the kind of unsolicited message.
    /// </summary>
    [Id(0)]
    public UnsolicitedMessageKind Kind { get; set; }

    /// <summary>
    ///     Gets or sets the ID of the filter.
    /// </summary>
    [Id(1)]
    public Guid Id { get; set; }

    /// <summary>
    ///     Gets or sets the source type of the filter.
    /// </summary>
    [Id(2)]
    public SourceType SourceType { get; set; }

    /// <summary>
    ///     Gets or sets the source value of the filter.
    /// </summary>
    [Id(3)]
    public string SourceValue { get; set; } = null!;

    /// <summary>
    ///     Gets or sets the tag name of the tag written in the source data table.
    /// </summary>
    [Id(4)]
    public string TagName { get; set; } = null!;

    /// <summary>
    ///     Gets or sets the data type ID of the tag written in the source data table.
    /// </summary>
    [Id(5)]
    public ArrowTypeId TypeId { get; set; }

    /// <summary>
    ///     Gets or sets the size of the tag written in the source data table.
    /// </summary>
    [Id(6)]
    public int? TagSize { get; set; }

    /// <summary>
    ///     Gets or sets the service code (0xHH) of the filter.
    /// </summary>
    [Id(7)]
    public int? Service { get; set; }

    /// <summary>
    ///     Gets or sets the class code (0xHHHH) of the filter.
    /// </summary>
    [Id(8)]
    public int? Class { get; set; }

    /// <summary>
    ///     Gets or sets the instance code (0xHHHH) of the filter.
    /// </summary>
    [Id(9)]
    public int? Instance { get; set; }

    /// <summary>
    ///     Gets or sets the attribute code (0xHHHH) of the filter.
    /// </summary>
    [Id(10)]
    public int? Attribute { get; set; }
}
