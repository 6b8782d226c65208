// Stand-in for VRChat and VRCFaceTracking: listens on 127.0.0.1:PORT and prints each OSC message it gets
// as its address, type tags and arguments.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 9000;
using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
Console.WriteLine($"OSC receiver listening on 127.0.0.1:{port}");
var sender = new IPEndPoint(IPAddress.Any, 0);
while (true)
    Console.WriteLine(Decode(udp.Receive(ref sender)));

// OSC bundles are not unpacked, unlike in a full OSC receiver.
static string Decode(byte[] packet)
{
    int offset = 0;
    string address = ReadString(packet, ref offset);
    string tags = ReadString(packet, ref offset);
    var values = new List<string>();
    foreach (char tag in tags.TrimStart(','))
    {
        switch (tag)
        {
            case 'f':
                values.Add(BinaryPrimitives.ReadSingleBigEndian(packet.AsSpan(offset)).ToString("0.#####", CultureInfo.InvariantCulture));
                offset += 4;
                break;
            case 'i':
                values.Add(BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(offset)).ToString());
                offset += 4;
                break;
            case 's':
                values.Add(ReadString(packet, ref offset));
                break;
            default:
                return $"{address} {tags} (argument type '{tag}' not decoded)";
        }
    }
    return $"{address} {tags} {string.Join(" ", values)}";
}

// An OSC string: ASCII, ended by a zero byte, padded with zeros to a multiple of four bytes.
static string ReadString(byte[] packet, ref int offset)
{
    int end = Array.IndexOf(packet, (byte)0, offset);
    string value = Encoding.ASCII.GetString(packet, offset, end - offset);
    offset = (end + 4) & ~3;
    return value;
}
