/*
 * Enumerates the two transport kinds, Ndi and Omt.
 */
namespace Seldenix.Transport;

public enum TransportKind
{
    Ndi,
    Omt,
}
