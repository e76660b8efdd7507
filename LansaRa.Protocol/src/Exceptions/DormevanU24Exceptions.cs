/*
 * Defines an exception hierarchy rooted at DormevanU24Exception, so a single catch of the base
 * type covers the four sealed subtypes. The transport and timeout subtypes can only be built
 * around an inner exception. The command subtype keeps the rejected reply.
 */
using LansaRa.Protocol.Models;

namespace LansaRa.Protocol.Exceptions;

public class DormevanU24Exception : Exception
{
    public DormevanU24Exception(string message)
        : base(message)
    {
    }

    public DormevanU24Exception(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Its only constructor takes an inner exception, so every instance wraps the failure that caused
/// it.
/// </summary>
public sealed class DormevanU24TransportException : DormevanU24Exception
{
    public DormevanU24TransportException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class DormevanU24TimeoutException : DormevanU24Exception
{
    public DormevanU24TimeoutException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class DormevanU24ProtocolException : DormevanU24Exception
{
    public DormevanU24ProtocolException(string message)
        : base(message)
    {
    }

    public DormevanU24ProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class DormevanU24CommandException : DormevanU24Exception
{
    /// <summary>
    /// The message names only the command and its response kind, so the full reply is read from
    /// Response rather than parsed out of Message.
    /// </summary>
    public DormevanU24CommandException(
        string command,
        DormevanU24ResponseKind responseKind,
        string response)
        : base($"Device rejected {command} with {responseKind}.")
    {
        Command = command;
        ResponseKind = responseKind;
        Response = response;
    }

    public string Command { get; }

    public DormevanU24ResponseKind ResponseKind { get; }

    public string Response { get; }
}
