namespace Zenvivia.Core;

/// <summary>A piece of a streamed response: the head once, then the body as it arrives.</summary>
public abstract record HttpStreamPart
{
    private HttpStreamPart() { }

    public sealed record Head(HttpResponseHead Value) : HttpStreamPart;

    public sealed record Body(ReadOnlyMemory<byte> Bytes) : HttpStreamPart;
}
