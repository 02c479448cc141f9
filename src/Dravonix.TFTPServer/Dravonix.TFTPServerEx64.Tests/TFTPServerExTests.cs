/*
 * Exercises TFTPServerEx over real UDP on loopback port 69. Transfer plays a TFTP client, and the
 * test checks a write and read round trip, refusal of a path outside the root, root-dir handling,
 * and the transmit-only and receive-only modes set on TFTPServer.Instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace TFTPServerEx64;

public class TFTPServerExTests
{
    /// <summary>
    /// Opcode 1 reads and 2 writes data. Returns the bytes read, an empty array once a write is
    /// fully acknowledged, or null on an ERROR packet. Only the low byte of block numbers is used.
    /// </summary>
    static byte[] Transfer(int opCode, string name, byte[] data = null)
    {
        using var udp = new UdpClient { Client = { ReceiveTimeout = 5000 } };
        IPEndPoint server = new(IPAddress.Loopback, 69);
        var file = new List<byte>();
        udp.Send(Encoding.ASCII.GetBytes($"\0{(char)opCode}{name}\0octet\0"), server);
        while (true)
        {
            var reply = udp.Receive(ref server);
            int n = reply[3];
            if (reply[1] == 5) return null;
            // With 1300 bytes, ACK 3 gives 1536 > 1300, so the write is done.
            if (reply[1] == 4 && n * 512 > data.Length) return [];
            file.AddRange(reply[4..]);
            byte[] packet = opCode == 1 ? [0, 4, 0, (byte)n] : [0, 3, 0, (byte)(n + 1), .. data.Skip(n * 512).Take(512)];
            udp.Send(packet, server);
            if (n == 0) udp.Send(packet, server); // as if ACK 1 were lost
            // A DATA packet under 516 bytes (4 header plus 512) is the last one.
            if (opCode == 1 && reply.Length < 516) return [.. file];
        }
    }

    [Fact]
    public void ServesTheRootDirInItsModes()
    {
        var server = new TFTPServerEx();
        server.Start();
        Assert.True(server.Started());
        var root = Directory.CreateTempSubdirectory().FullName;
        Assert.True(server.SetRootDir(root));
        var data = new byte[1300];
        Random.Shared.NextBytes(data);
        Assert.Empty(Transfer(2, "a", data));
        Assert.Equal(data, Transfer(1, "a"));
        Assert.Null(Transfer(2, "../a", data));
        Assert.False(server.SetRootDir(""));
        Assert.Equal(root, server.GetRootDir());
        TFTPServer.Instance.TransmitOnly = true;
        Assert.True(server.GetTFTPTransmitOnly());
        Assert.Null(Transfer(2, "a", data));
        TFTPServer.Instance.TransmitOnly = false;
        TFTPServer.Instance.ReceiveOnly = true;
        Assert.True(server.GetTFTPReceiveOnly());
        Assert.Equal((int)Permission.Denied, server.CheckPermision(1, "127.0.0.1"));
        server.Stop();
        Assert.False(server.Started());
        Assert.False(server.SetRootDir(root));
    }
}
