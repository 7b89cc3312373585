using System.Threading.RateLimiting;

namespace GalroBex.Services
{
    /// <summary>
    /// Bytes per second for one relay and direction, shared by all its connections. The bucket
    /// holds one second's allowance and refills ten times a second.
    /// </summary>
    public abstract class GlobalRateLimiter
    {
        protected readonly TokenBucketRateLimiter limiter;
        protected readonly int tokenLimit;

        protected GlobalRateLimiter(long bytesPerSecond)
        {
            tokenLimit = (int)Math.Clamp(bytesPerSecond, 10, int.MaxValue);
            limiter = new TokenBucketRateLimiter(new TokenBucketRateLimiterOptions
            {
                TokenLimit = tokenLimit,
                TokensPerPeriod = tokenLimit / 10,
                ReplenishmentPeriod = TimeSpan.FromMilliseconds(100),
                QueueLimit = int.MaxValue,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                AutoReplenishment = true
            });
        }
    }

    public class TcpGlobalRateLimiter : GlobalRateLimiter
    {
        public TcpGlobalRateLimiter(long bytesPerSecond) : base(bytesPerSecond)
        {
        }

        /// <summary>
        /// Waits until the bytes may pass. A chunk larger than one second's allowance passes in
        /// parts, over more time.
        /// </summary>
        public async Task WaitAsync(int bytes, CancellationToken cancellationToken)
        {
            while (bytes > 0)
            {
                int permits = Math.Min(bytes, tokenLimit);
                using RateLimitLease lease = await limiter.AcquireAsync(permits, cancellationToken);
                bytes -= permits;
            }
        }
    }

    public class UdpGlobalRateLimiter : GlobalRateLimiter
    {
        public UdpGlobalRateLimiter(long bytesPerSecond) : base(bytesPerSecond)
        {
        }

        /// <summary>
        /// True when the datagram may pass now; a datagram larger than one second's allowance
        /// takes a whole second's allowance.
        /// </summary>
        public Task<bool> AcquireAsync(int bytes)
        {
            using RateLimitLease lease = limiter.AttemptAcquire(Math.Min(bytes, tokenLimit));
            return Task.FromResult(lease.IsAcquired);
        }
    }
}
