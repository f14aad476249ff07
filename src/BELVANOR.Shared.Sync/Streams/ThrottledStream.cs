using System.Diagnostics;

namespace BELVANOR.Shared.Sync.Streams;

/// <summary>
/// Read-only stream wrapper that caps the read rate of an inner stream.
/// After each read it waits until the bytes read so far fit within the allowed rate, so the reads
/// never run faster than <c>maxBytesPerSecond</c> on average since the first read.
/// The inner stream is not disposed by this wrapper; its owner disposes it.
/// </summary>
public sealed class ThrottledStream : Stream
{
    private readonly Stream _inner;
    private readonly long _maxBytesPerSecond;
    private readonly Stopwatch _stopwatch = new();
    private long _bytesRead;

    /// <summary>
    /// Initializes a new instance of the <see cref="ThrottledStream"/> class.
    /// </summary>
    /// <param name="inner">Readable stream to throttle.</param>
    /// <param name="maxBytesPerSecond">Maximum average read rate in bytes per second (greater than 0).</param>
    public ThrottledStream(Stream inner, long maxBytesPerSecond)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytesPerSecond);
        _maxBytesPerSecond = maxBytesPerSecond;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        _stopwatch.Start();
        var read = _inner.Read(buffer, offset, LimitCount(count));
        var delay = Account(read);
        if (delay > TimeSpan.Zero)
            Thread.Sleep(delay);
        return read;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        _stopwatch.Start();
        var read = await _inner.ReadAsync(buffer[..LimitCount(buffer.Length)], cancellationToken);
        var delay = Account(read);
        if (delay > TimeSpan.Zero)
            await Task.Delay(delay, cancellationToken);
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Reads at most one second's worth of bytes at a time, so a large buffer does not arrive in one burst.
    /// </summary>
    private int LimitCount(int count) => (int)Math.Min(count, _maxBytesPerSecond);

    /// <summary>
    /// Adds the bytes just read and returns how long to wait so the total stays within the cap.
    /// </summary>
    private TimeSpan Account(int read)
    {
        _bytesRead += read;
        var due = TimeSpan.FromSeconds((double)_bytesRead / _maxBytesPerSecond);
        return due - _stopwatch.Elapsed;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
