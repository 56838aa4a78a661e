/*
 * Points SpeedTest, through UPLINK_SPEED_SERVER, at a local listener that answers every request
 * with 429 and a Retry-After of 1200. It checks that RunAsync fails with that wait and that
 * QuickAsync returns no reading with the same wait. The variable's earlier value is put back and
 * the listener stopped afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Uplink.Core;

namespace Uplink.Tests;

public class SpeedTestTests
{
    [Fact]
    public async Task A_refusing_server_fails_the_test_and_asks_for_a_wait()
    {
        // A server that answers every request with 429 and Retry-After.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await listener.AcceptTcpClientAsync();
                var s = c.GetStream();
                // One read takes in the request without parsing it. Connection: close makes each
                // request arrive on a new connection, which the loop accepts in turn.
                _ = await s.ReadAsync(new byte[8192]);
                await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 429 Too Many Requests\r\nRetry-After: 1200\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        var before = Environment.GetEnvironmentVariable("UPLINK_SPEED_SERVER");
        try
        {
            Environment.SetEnvironmentVariable("UPLINK_SPEED_SERVER", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

            var r = await SpeedTest.RunAsync((_, _, _) => { }, CancellationToken.None);
            Assert.False(r.Ok);
            Assert.StartsWith("Refused by the test server", r.Error);
            Assert.Equal(1200, r.RetryAfter);

            // QuickAsync gives a pair of a null reading and the wait in seconds.
            Assert.Equal((null, 1200), await SpeedTest.QuickAsync(CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("UPLINK_SPEED_SERVER", before);
            listener.Stop();
        }
    }
}
