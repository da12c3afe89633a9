/*
 * Registers the two CSV virtual commands under the names csvParse/getSchema and csvParse/parse,
 * mapping each to its static handler in CsvParseCommands. Derived handlers such as
 * JsonResourceHandler inherit both.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Pipeline.Standard.ResourceHandlers.VirtualCommands;

namespace Pritador.Fusion.Pipeline.Standard.ResourceHandlers;

public class VirtualResourceHandler : BaseResourceHandler
{
    public VirtualResourceHandler()
    {
        RegisterCommand<CsvParseCommands.GetSchemaCommand.Request, CsvParseCommands.GetSchemaCommand.Response>("csvParse/getSchema", CsvParseCommands.GetCsvSchemaAsync);
        RegisterCommand<CsvParseCommands.ParseCommand.Request, CsvParseCommands.ParseCommand.Response>("csvParse/parse", CsvParseCommands.ParseCsvDataAsync);
    }
}
