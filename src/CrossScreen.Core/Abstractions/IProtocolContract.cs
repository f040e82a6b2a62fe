/*
 * Lets an implementer expose the protocol version number it speaks.
 */
namespace CrossScreen.Core.Abstractions;

public interface IProtocolContract
{
    int ProtocolVersion { get; }
}
