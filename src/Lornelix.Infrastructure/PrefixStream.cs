namespace Lornelix.Infrastructure;

/// <summary>Read-only, non-seekable stream that yields already-read prefix bytes, then the rest of the inner stream (which it does not own).</summary>
public sealed class PrefixStream(ReadOnlyMemory<byte> prefix, Stream inner) : Stream
{
    private ReadOnlyMemory<byte> _prefix = prefix;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // A read never mixes prefix and inner bytes. The read that drains the prefix can return
        // fewer bytes than asked, which the Stream contract allows. Every later read goes straight
        // to the inner stream.
        if (_prefix.IsEmpty) return inner.Read(buffer);
        return TakePrefix(buffer);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_prefix.IsEmpty) return inner.ReadAsync(buffer, cancellationToken);
        // Prefix bytes are already in memory, so they are returned synchronously and the token is
        // not consulted.
        return ValueTask.FromResult(TakePrefix(buffer.Span));
    }

    /// <summary>
    /// Copies at most buffer.Length bytes: a 10-byte prefix read into a 4-byte buffer returns 4 and
    /// leaves 6 for the next call. An empty buffer returns 0 and consumes nothing.
    /// </summary>
    private int TakePrefix(Span<byte> buffer)
    {
        var count = Math.Min(buffer.Length, _prefix.Length);
        _prefix.Span[..count].CopyTo(buffer);
        _prefix = _prefix[count..];
        return count;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
