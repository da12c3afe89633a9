/*
 * Connects to Logix controllers and discovers their tags. Create builds the comm-library device
 * and channel that the base PlcConnection uses with the pooled items. ReadTagDatabaseAsync
 * downloads the database through a separate browse-library device, walks each program's tag tree
 * recursively into descriptors and hands them to TagDatabaseBuilder. ConfigureItems fills the
 * pooled item array for the base class's reads. TestConnectionAsync reads one probe tag and
 * ignores the result.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Helpers;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using AB = AutomatedSolutions.ASBrowseStd.AB;
using ASBrowseStd = AutomatedSolutions.ASBrowseStd;
using ASCommStd = AutomatedSolutions.ASCommStd;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Connections;

internal class ControlLogixConnection : PlcConnection
{
    /// <summary>
    /// The connection test reads only this one tag, with Auto type and one element. The result is
    /// discarded, so the test succeeds whenever ReadAsync completes without throwing.
    /// </summary>
    private static readonly PlcTag[] TestConnectionTag =
    [
        new() { Address = "$__Fusion_DD50AF125", Type = PlcTagType.Auto, Length = 1 }
    ];

    /// <summary>
    /// Private, so instances come only from Create, which supplies the Logix-specific device and
    /// channel.
    /// </summary>
    private ControlLogixConnection(
        ASCommStd.Device device,
        ASCommStd.Channel channel,
        ArrayPool<ASCommStd.Item> arrayPool) : base(device, channel, arrayPool)
    {
    }

    public static ControlLogixConnection Create(
        string routePath,
        ASCommStd.AB.Logix.Model model,
        int timeoutConnect,
        int timeoutTransaction,
        ArrayPool<ASCommStd.Item> arrayPool)
    {
        var device = new ASCommStd.AB.Logix.Device(
            routePath: routePath,
            model: model,
            timeoutConnect: timeoutConnect,
            timeoutTransaction: timeoutTransaction);
        var channel = new ASCommStd.AB.Logix.Net.Channel();
        return new ControlLogixConnection(device, channel, arrayPool);
    }

    public override async Task<TagDatabase> ReadTagDatabaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Browsing uses the ASBrowseStd library, so a second device is built from the comm
            // Device's route path and timeouts.
            var device = new AB.Logix.Net.LogixDevice(Device.RoutePath, Device.TimeoutConnect, Device.TimeoutTransaction);
            await device.DownloadDatabaseAsync(cancellationToken);
            // GetTagDescriptors is a lazy iterator. ToList runs it here, inside the try, so an
            // ApplicationException thrown while browsing reaches the catch below.
            var tagDescriptors = GetTagDescriptors(device).ToList();
            return new TagDatabaseBuilder().Build(tagDescriptors);
        }
        catch (ApplicationException ex)
        {
            // An ApplicationException from the download or the browse becomes an API error with
            // code "00005" and the same message. Every other exception is rethrown unchanged.
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00005")
                .Message(ex.Message));
        }
        catch (Exception)
        {
            throw;
        }
    }

    public override async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        await ReadAsync(TestConnectionTag, cancellationToken);
    }

    /// <summary>
    /// Yields tags program by program, depth-first, with each node before its children.
    /// </summary>
    private static IEnumerable<PlcTagDescriptor> GetTagDescriptors(AB.Logix.Net.LogixDevice device)
    {
        foreach (var program in device.Programs)
        {
            foreach (var tag in GetTagDescriptors(program.GetTagsTreeNode()))
            {
                yield return tag;
            }

            // The local function captures the current program, so every descriptor in that
            // program's tree carries its program name.
            IEnumerable<PlcTagDescriptor> GetTagDescriptors(ASBrowseStd.TreeNode<AB.Logix.Net.LogixTag> root)
            {
                foreach (var childNode in root.Nodes)
                {
                    var tag = childNode.Tag;
                    // The check comes before the recursion, so a tag that is not browseable is
                    // skipped together with its whole subtree.
                    if (!tag.IsBrowseable())
                    {
                        continue;
                    }

                    string programName = program.Name;
                    string logixType = childNode.Tag.LogixType;
                    // String-family tags are always String, whatever their Logix type name. All
                    // other tags are mapped by GetPlcType.
                    var plcType = childNode.Tag.IsStringFamily ? PlcTagType.String : GetPlcType(logixType);
                    int[]? dimensions = GetDimensions(logixType);
                    // Takes the text before the first '[', so "DINT[10,2]" gives "DINT".
                    string baseType = childNode.Tag.LogixType.Split('[')[0];
                    yield return new PlcTagDescriptor(childNode.Tag.Name, dimensions, programName, plcType, baseType);
                    if (childNode.Nodes.Count > 0)
                    {
                        foreach (var tagDescription in GetTagDescriptors(childNode))
                        {
                            yield return tagDescription;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the last bracket group. For "DINT[10,2]" the contents "10,2" are split, trimmed and
    /// parsed to [10, 2]. A type without a trailing ']' gives null.
    /// </summary>
    private static int[]? GetDimensions(string typeName)
    {
        if (!typeName.EndsWith(']'))
        {
            return null;
        }

        var indexStart = typeName.LastIndexOf('[');
        var indexEnd = typeName.LastIndexOf(']');
        return typeName[(indexStart + 1)..indexEnd].Split(',').Select(x => int.Parse(x.Trim())).ToArray();
    }

    /// <summary>
    /// Matching ignores case and drops any array suffix, so "real[4]" becomes "REAL", which maps to
    /// Float. Any name not listed, such as a user-defined type, maps to Struct.
    /// </summary>
    private static PlcTagType GetPlcType(string logixType)
    {
        string type = logixType.ToUpperInvariant();
        var index = type.IndexOf('[');
        if (index >= 0)
        {
            type = type[..index];
        }

        return type switch
        {
            "BYTE" or "USINT" => PlcTagType.UInt8,
            "WORD" or "UINT" => PlcTagType.UInt16,
            "DWORD" or "UDINT" => PlcTagType.UInt32,
            "LWORD" or "ULINT" => PlcTagType.UInt64,
            "BOOL" => PlcTagType.Bool,
            "SINT" => PlcTagType.Int8,
            "INT" => PlcTagType.Int16,
            "DINT" => PlcTagType.Int32,
            "LINT" => PlcTagType.Int64,
            "REAL" => PlcTagType.Float,
            "LREAL" => PlcTagType.Double,
            "CHAR" or "WCHAR" or "WSTRING" or "STRING" or "ASCIISTRING" or "ASCIISTRING82" => PlcTagType.String,
            _ => PlcTagType.Struct
        };
    }

    /// <summary>
    /// Only the first tags.Count slots of the pooled array are written. Slot i is set up from
    /// tags[i], and both Label and HWTagName get the tag's address.
    /// </summary>
    protected override void ConfigureItems(ASCommStd.Item[] items, IReadOnlyList<PlcTag> tags)
    {
        for (int i = 0; i < tags.Count; i++)
        {
            var tag = tags[i];
            // A slot can be null or hold another kind of Item, and either case is replaced. The
            // cast after the pattern check is needed because logixItem is not assigned when the
            // pattern fails.
            items[i] ??= new ASCommStd.AB.Logix.Item();
            if (items[i] is not ASCommStd.AB.Logix.Item logixItem)
            {
                items[i] = new ASCommStd.AB.Logix.Item();
            }

            logixItem = (ASCommStd.AB.Logix.Item)items[i];
            logixItem.Label = tag.Address;
            logixItem.HWTagName = tag.Address;
            logixItem.Elements = tag.Length;
            logixItem.HWTagType = tag.Type.ToLogix();
            logixItem.Tag = tag.Id;
        }
    }
}
