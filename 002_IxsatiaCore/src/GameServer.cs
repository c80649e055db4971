/*
 * Immutable record of one server: identity, display name, host and its two ports.
 */
namespace Ixsatia.Core;

public sealed record GameServer(string Id, string Name, string Host, int TcpPort, int UdpPort);
