/*
 * Names message kinds, each serialized through EnumMember as a string equal to its member name.
 */
using System.Runtime.Serialization;

namespace Galmeza.Connector.SDK.Client.Testing;

public enum MessageType
{
    [EnumMember(Value = "None")]
    None = 0,

    [EnumMember(Value = "ServiceRunner")]
    ServiceRunner = 1,

    [EnumMember(Value = "ConnectionTestRunner")]
    ConnectionTestRunner = 2
}
