using System.Net;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using PrideLia.Sync.Client.Services;

namespace PrideLia.Sync.Client.Tests;

public class SqlResilienceServiceTests
{
    private readonly SqlResilienceService _service = new(NullLogger<SqlResilienceService>.Instance);

    [Fact]
    public async Task ConnectionTimeoutIsRetriedFourTimesThenThrown()
    {
        // A listener that accepts and never answers: each open ends in a timeout (-2).
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = new List<Socket>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var socket = await listener.AcceptSocketAsync();
                lock (accepted) accepted.Add(socket);
            }
        });
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var connection = new SqlConnection(
            $"Server=127.0.0.1,{port};Connect Timeout=1;Encrypt=false;Pooling=false");

        var ex = await Assert.ThrowsAsync<SqlException>(() => _service.OpenConnectionWithRetryAsync(connection));

        Assert.Equal(-2, ex.Number);
        lock (accepted)
        {
            Assert.Equal(5, accepted.Count);
            accepted.ForEach(s => s.Dispose());
        }
    }

    [Fact]
    public async Task NonTransientErrorIsThrownAtOnce()
    {
        // A closed port: the open fails with number 0, which is not transient.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var attempts = 0;

        var ex = await Assert.ThrowsAsync<SqlException>(() => _service.ExecuteAsync(async token =>
        {
            attempts++;
            using var connection = new SqlConnection(
                $"Server=127.0.0.1,{port};Connect Timeout=5;Encrypt=false;Pooling=false");
            await connection.OpenAsync(token);
            return connection.ServerVersion;
        }));

        Assert.Equal(0, ex.Number);
        Assert.Equal(1, attempts);
    }
}
