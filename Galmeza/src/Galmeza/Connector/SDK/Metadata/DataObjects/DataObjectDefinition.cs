/*
 * Identifies a data object by optional module id, CLR type and key.
 */
namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class DataObjectDefinition
{
    public string? ModuleId { get; init; }
    public Type? Type { get; init; }
    public string? Key { get; init; }
}
