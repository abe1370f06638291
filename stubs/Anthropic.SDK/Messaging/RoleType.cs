// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Quién habla en un mensaje.</summary>
public enum RoleType
{
    User,
    Assistant
}
