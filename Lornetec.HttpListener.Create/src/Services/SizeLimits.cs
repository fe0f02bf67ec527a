namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// How big Create is prepared to hold a document, whichever way it has to hold it.
/// </summary>
public static class SizeLimits
{
    /// <summary>
    /// This is a long, so every product of it below is worked out in long.
    /// </summary>
    private const long Megabyte = 1024 * 1024;

    /// <summary>
    /// The most a download keeps in memory.
    /// </summary>
    public const long Download = 256 * Megabyte;

    /// <summary>The most one part keeps in memory.</summary>
    public const long Part = 32 * Megabyte;

    /// <summary>The most text a part may hold.</summary>
    public const long CharactersInPart = 64 * Megabyte;
    
    /// <summary>Reads a stream into memory, giving up past <paramref name="max"/>.</summary>
    public static async Task<MemoryStream> BufferAsync(Stream content, long max, string what, CancellationToken cancellationToken)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await content.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check comes before the write, so the buffer never grows past max. A stream of
            // exactly max bytes is accepted.
            if (buffer.Length + read > max)
                throw new IOException($"{what} is larger than {max / Megabyte} MB, more than Create reads.");
            buffer.Write(chunk, 0, read);
        }

        // The position is rewound so the caller reads from the first byte.
        buffer.Position = 0;
        return buffer;
    }

    /// <summary>
    /// Writes a stream to another as it arrives, giving up past <paramref name="max"/>.
    /// </summary>
    public static async Task CopyAsync(Stream content, Stream to, long max, string what, CancellationToken cancellationToken)
    {
        var chunk = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await content.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Chunks already written to the target stay there when the limit throws. The caller
            // has to discard the partial output.
            copied += read;
            if (copied > max)
                throw new IOException($"{what} is larger than {max / Megabyte} MB, more than Create reads.");
            await to.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Text from a stream, or null if it holds more than the limit.</summary>
    public static string? ReadText(Stream content, long max)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = content.Read(chunk)) > 0)
        {
            // Here the result is null rather than an exception, and the stream is left part-read.
            // The limit counts bytes read, not decoded characters.
            if (buffer.Length + read > max)
                return null;
            buffer.Write(chunk, 0, read);
        }

        buffer.Position = 0;
        // StreamReader reads as UTF-8 unless a byte order mark says otherwise.
        using var reader = new StreamReader(buffer);
        return reader.ReadToEnd();
    }
}
