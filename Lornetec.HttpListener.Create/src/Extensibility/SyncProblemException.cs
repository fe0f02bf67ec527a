namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>A library sync could not reach or read its source; the message is written for the user.</summary>
public sealed class SyncProblemException(string message, Exception? inner = null) : Exception(message, inner);
