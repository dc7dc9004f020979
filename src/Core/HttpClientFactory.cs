/*
 * Creates HttpClient instances whose handler turns proxy use off, so requests go straight to the
 * server. Each call makes a new handler; the timeout is set only when one is given.
 */
using System;
using System.Net.Http;

namespace Core
{
    /// <summary>
    /// Creates HTTP clients that bypass system proxies.
    /// </summary>
    internal static class HttpClientFactory
    {
        public static HttpClient CreateHttpClient(TimeSpan? timeout = null)
        {
            var client = new HttpClient(CreateHandler());
            if (timeout.HasValue)
            {
                client.Timeout = timeout.Value;
            }

            return client;
        }

        public static HttpMessageHandler CreateHandler()
        {
            return new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null
            };
        }
    }
}
