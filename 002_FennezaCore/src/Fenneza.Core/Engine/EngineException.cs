namespace Fenneza.Engine;

/// <summary>The library refused a request; the message is its own sentence.</summary>
public sealed class EngineException(string message) : Exception(message);
