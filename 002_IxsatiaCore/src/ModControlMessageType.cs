/*
 * Names ten control message kinds; by declaration order HELLO is zero and DETACH is nine.
 */
namespace Ixsatia.Core;

public enum ModControlMessageType
{
    HELLO,
    WELCOME,
    SNAPSHOT,
    CONFIG_SET,
    COMMAND,
    ACK,
    EVENT,
    PING,
    PONG,
    DETACH
}
