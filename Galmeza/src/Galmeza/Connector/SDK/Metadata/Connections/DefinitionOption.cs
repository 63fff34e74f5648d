/*
 * One selectable option: a label and a value of any type.
 */
namespace Galmeza.Connector.SDK.Metadata.Connections;

public class DefinitionOption
{
    public string Label { get; init; } = string.Empty;
    public object Value { get; init; } = new();
}
