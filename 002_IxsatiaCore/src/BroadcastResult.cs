/*
 * Pairs an account's broadcast status with its acknowledgement; status strings decide Applied.
 */
using System;

namespace Ixsatia.Core;

public sealed record BroadcastResult(Guid AccountId, string Status, CommandAck Ack)
{
    // Ok / AlreadyPresent -> Applied
    public bool Applied => Status is "Ok" or "AlreadyPresent";
}
