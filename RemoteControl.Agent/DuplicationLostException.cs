/*
 * An exception carrying only a message, signalling that output duplication can no longer be used.
 */
using System;

namespace RemoteControl.Agent;

/// <summary>
/// Die Output-Duplikation ist nicht mehr nutzbar.
/// </summary>
public sealed class DuplicationLostException : Exception
{
    public DuplicationLostException(string message) : base(message)
    {
    }
}
