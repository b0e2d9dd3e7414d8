/*
 * Copies one stream to another in chunks and reports the running byte total after each write.
 * Every read gets its own 30-second limit linked to the caller's token, and a timed-out read
 * surfaces as InvalidOperationException.
 */
namespace SolvaRio.Installer
{
    public static class StreamExtensions
    {
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize,
            IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        {
            source = source ?? throw new ArgumentNullException(nameof(source));
            destination = destination ?? throw new ArgumentNullException(nameof(destination));
            if (!source.CanRead)
                throw new ArgumentException("Has to be readable", nameof(source));
            if (!destination.CanWrite)
                throw new ArgumentException("Has to be writable", nameof(destination));
            if (bufferSize < 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));

            var buffer = new byte[bufferSize].AsMemory();
            var totalBytesRead = 0L;
            while (true)
            {
                // A fresh timeout source is created on each pass, so the 30 seconds apply to each
                // read, not to the whole copy.
                using var ctst = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ctst.Token);
                int bytesRead;
                try
                {
                    bytesRead = await source.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
                }
                catch (TaskCanceledException e) when (ctst.IsCancellationRequested)
                {
                    throw new InvalidOperationException("Cannot read from transport (timeout)", e);
                }

                if (bytesRead == 0)
                    break;

                // The write uses only the caller's token, so writes have no timeout.
                await destination.WriteAsync(buffer.Slice(0, bytesRead), cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // Reports cumulative bytes: reads of 4096 and then 1000 bytes report 4096, then
                // 5096.
                progress?.Report(totalBytesRead);
            }
        }
    }
}
