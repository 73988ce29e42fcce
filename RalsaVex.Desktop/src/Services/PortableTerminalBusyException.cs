/*
 * Exception type that carries a message and an optional inner exception.
 */
using System;

namespace RalsaVex.Desktop.Services;

public sealed class PortableTerminalBusyException : Exception
{
    public PortableTerminalBusyException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
