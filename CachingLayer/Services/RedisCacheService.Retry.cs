/*
 * Adds blocking and retrying wrappers to RedisCacheService's reconnect logic. BasicRetryAsync
 * calls func synchronously inside a loop. On a Redis connection, socket or disposed-object error
 * it awaits ForceReconnectAsync and tries again; when attempts run out, or the exception is of any
 * other type, the exception propagates.
 */
using StackExchange.Redis;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CachingLayer.Services
{
    public partial class RedisCacheService
    {
        public void ForceReconnect()
        {
            // Blocks the caller until the reconnect finishes; errors arrive wrapped in an
            // AggregateException.
            ForceReconnectAsync().Wait();
        }

        /// <summary>
        /// Runs func, reconnecting and trying again on connection errors, at most RetryMaxAttempts times.
        /// </summary>
        async private Task<T> BasicRetryAsync<T>(Func<T> func)
        {
            // With RetryMaxAttempts 3, a connection error on attempt 1 or 2 triggers a reconnect
            // and another try, while an error on attempt 3 fails the filter and escapes. A value
            // of 1 or less means no retry at all.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch (Exception ex) when (attempt < RetryMaxAttempts && (ex is RedisConnectionException || ex is SocketException || ex is ObjectDisposedException))
                {
                    await ForceReconnectAsync();
                }
            }
        }
    }
}
