/*
 * Start binds UDP port 69, and Listen hands each request datagram to Serve on a pool task, which
 * answers from its own socket connected to the client. Serve checks the opcode against
 * TransmitOnly and ReceiveOnly and resolves the name under RootDir. It then sends the file in
 * 512-byte DATA blocks, waiting for a reply after each, or writes incoming DATA blocks until a
 * short one arrives. Any exception becomes an ERROR packet carrying its message. Instance is
 * shared; GetRemoteObject copies RootDir into a Settings object, and ApplySettings writes it back
 * as a full path.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TFTPServerEx64;

public enum Permission { Allowed, Denied }

public class TFTPServer
{
    public static class Constants { public static string SWRootDirectoryLocalizationPath => AppContext.BaseDirectory; }

    public class Settings
    {
        public string RootDir;

        public void ApplySettings() => Instance.RootDir = Path.GetFullPath(RootDir);
    }

    public static readonly TFTPServer Instance = new();
    public string RootDir = Directory.GetCurrentDirectory();
    public bool TransmitOnly, ReceiveOnly;
    UdpClient _Udp;

    public bool Started => _Udp != null;

    public void Start()
    {
        if (!Started) _ = Listen(_Udp = new UdpClient(69));
    }

    public void Stop()
    {
        _Udp?.Close();
        _Udp = null;
    }

    public Permission CheckPermision(int opCode, string ip) =>
        opCode == 1 && !ReceiveOnly || opCode == 2 && !TransmitOnly ? Permission.Allowed : Permission.Denied;

    public Settings GetRemoteObject() => Started ? new() { RootDir = RootDir } : null;

    async Task Listen(UdpClient udp)
    {
        while (true)
        {
            var request = await udp.ReceiveAsync();
            _ = Task.Run(() => Serve(request.Buffer, request.RemoteEndPoint));
        }
    }

    void Serve(byte[] request, IPEndPoint client)
    {
        using var udp = new UdpClient { Client = { ReceiveTimeout = 5000 } };
        udp.Connect(client);
        try
        {
            if (CheckPermision(request[1], client.Address.ToString()) == Permission.Denied) throw new UnauthorizedAccessException();
            var name = Path.GetFullPath(Path.Join(RootDir, Encoding.ASCII.GetString(request[2..]).Split('\0')[0]));
            // The trailing slash makes the prefix test match whole folders: with root /r, "../a"
            // resolves to /a and is refused.
            if (!name.StartsWith(Path.GetFullPath(RootDir + "/"))) throw new UnauthorizedAccessException();
            if (request[1] == 1)
            {
                var bytes = File.ReadAllBytes(name);
                // Blocks run to length/512 + 1, so 1300 bytes go as 512, 512 and 276, and a length
                // that is a multiple of 512 ends with an empty block.
                for (int n = 1; n <= bytes.Length / 512 + 1; n++)
                {
                    udp.Send([0, 3, (byte)(n >> 8), (byte)n, .. bytes.Skip(n * 512 - 512).Take(512)]);
                    udp.Receive(ref client);
                }
            }
            else
            {
                using var file = File.Create(name);
                for (int n = 0, size = 512; ; n++)
                {
                    udp.Send([0, 4, (byte)(n >> 8), (byte)n]);
                    if (size < 512) break;
                    var data = udp.Receive(ref client);
                    // A wrong opcode or block number steps n back, so the previous ACK is sent
                    // again.
                    if (data[1] != 3 || data[3] != (byte)(n + 1)) n--;
                    else file.Write(data, 4, size = data.Length - 4);
                }
            }
        }
        catch (Exception ex)
        {
            udp.Send([0, 5, 0, 0, .. Encoding.ASCII.GetBytes(ex.Message), 0]);
        }
    }
}
