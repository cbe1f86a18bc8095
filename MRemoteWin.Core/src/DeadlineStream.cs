/*
 * Wraps one pipe stream of the sftp child so that a single read, write or flush that runs longer
 * than the owner's current timeout disposes the owning SftpProcess, which stops the child and
 * makes the blocked call fail. Each call starts a one-shot timer from the timeout read at that
 * moment. When the inner call returns, the timer is disposed, so only calls still running when it
 * fires are cut off.
 */
namespace MRemoteWin.Core;



public sealed partial class SftpProcess

{

    private sealed class DeadlineStream : Stream

    {

        /// <summary>
        /// The wrapped pipe; every member that is not refused forwards to it.
        /// </summary>
        private Stream _inner;

        private SftpProcess _owner;

        public DeadlineStream(Stream inner, SftpProcess owner)

        {

            _inner = inner;

            _owner = owner;

        }

        /// <summary>
        /// Example: with the 45000 ms timeout, a read still blocked after 45 s makes the timer
        /// dispose the owner. A read that returns sooner disposes the timer before it fires.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { using var wait = new Timer(_ => _owner.Dispose(), null, Volatile.Read(ref _owner._timeout), Timeout.Infinite); return _inner.Read(buffer, offset, count); }

        public override int Read(Span<byte> buffer) { using var wait = new Timer(_ => _owner.Dispose(), null, Volatile.Read(ref _owner._timeout), Timeout.Infinite); return _inner.Read(buffer); }

        public override bool CanRead => _inner.CanRead;

        public override bool CanSeek => false;

        public override bool CanWrite => _inner.CanWrite;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() { using var wait = new Timer(_ => _owner.Dispose(), null, Volatile.Read(ref _owner._timeout), Timeout.Infinite); _inner.Flush(); }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) { using var wait = new Timer(_ => _owner.Dispose(), null, Volatile.Read(ref _owner._timeout), Timeout.Infinite); _inner.Write(buffer, offset, count); }

        public override void Write(ReadOnlySpan<byte> buffer) { using var wait = new Timer(_ => _owner.Dispose(), null, Volatile.Read(ref _owner._timeout), Timeout.Infinite); _inner.Write(buffer); }

    }

}
