/*
 * Builds OSC messages by hand and sends each one as a single UDP datagram to a fixed address and
 * port. A message holds three parts in order. First comes the ASCII address path. Next comes a
 * type tag that starts with a comma and has one 'f' per float. Both of these are padded with zero
 * bytes to a multiple of four. Last come the floats as big-endian 32-bit values. The Vector3
 * overload forwards to the array overload. Exceptions thrown while building or sending are printed
 * rather than rethrown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Godot;

public class OscClient
{
    private readonly UdpClient _client;
    private readonly IPEndPoint _endpoint;

    public OscClient(string ip, int port)
    {
        _client = new UdpClient();
        // IPAddress.Parse needs a numeric address, and this runs outside any try, so a host name
        // or bad string throws from the constructor.
        _endpoint = new IPEndPoint(IPAddress.Parse(ip), port);
    }

    public void SendMessage(string path, float value)
    {
        try
        {
            byte[] pathBytes = Encoding.ASCII.GetBytes(path);
            byte[] typeBytes = Encoding.ASCII.GetBytes(",f");
            
            // Calculate padding
            int index = 0;
            // The formula 4*((len/4)+1) always leaves at least one zero byte to end the string. A
            // 5-byte path like "/a/bc" takes 8 bytes, and an 8-byte path takes 12. With ",f"
            // padded to 4 and the float taking 4, "/a/bc" gives a 16-byte packet.
            byte[] messageData = new byte[
                // Path + padding
                (4 * ((pathBytes.Length / 4) + 1)) +
                // Type + padding
                (4 * ((typeBytes.Length / 4) + 1)) +
                4
            ];
            
            // Copy path
            Array.Copy(pathBytes, 0, messageData, index, pathBytes.Length);
            index += 4 * ((pathBytes.Length / 4) + 1);
            
            // Copy type tag
            Array.Copy(typeBytes, 0, messageData, index, typeBytes.Length);
            index += 4 * ((typeBytes.Length / 4) + 1);
            
            // Copy float value (OSC is big-endian, need to reverse on little-endian systems)
            byte[] floatBytes = BitConverter.GetBytes(value);
            // BitConverter returns host byte order, so the bytes are flipped to reach the network
            // order that OSC uses.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(floatBytes);
            Array.Copy(floatBytes, 0, messageData, index, 4);
            
            // Send packet
            _client.Send(messageData, messageData.Length, _endpoint);
        }
        catch (Exception ex)
        {
            GD.PrintErr("Error sending OSC message: " + ex.Message);
        }
    }
    
    // Overload for sending float arrays - used to send vectors as multiple floats
    public void SendMessage(string path, float[] values)
    {
        try
        {
            byte[] pathBytes = Encoding.ASCII.GetBytes(path);
            StringBuilder typeTag = new StringBuilder(",");
            
            // Add type tag for each float
            for (int i = 0; i < values.Length; i++)
                typeTag.Append('f');
                
            // Three values give ",fff", which is 4 bytes and pads to 8 because the terminator
            // needs its own byte.
            byte[] typeBytes = Encoding.ASCII.GetBytes(typeTag.ToString());
            
            // Calculate padding
            int index = 0;
            byte[] messageData = new byte[
                // Path + padding
                (4 * ((pathBytes.Length / 4) + 1)) +
                // Type + padding
                (4 * ((typeBytes.Length / 4) + 1)) +
                // Float values (4 bytes each)
                (4 * values.Length)
            ];
            
            // Copy path
            Array.Copy(pathBytes, 0, messageData, index, pathBytes.Length);
            index += 4 * ((pathBytes.Length / 4) + 1);
            
            // Copy type tag
            Array.Copy(typeBytes, 0, messageData, index, typeBytes.Length);
            index += 4 * ((typeBytes.Length / 4) + 1);
            
            // Copy float values
            for (int i = 0; i < values.Length; i++)
            {
                byte[] floatBytes = BitConverter.GetBytes(values[i]);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(floatBytes);
                Array.Copy(floatBytes, 0, messageData, index, 4);
                // After the loop, index equals messageData.Length, so the buffer is filled
                // exactly.
                index += 4;
            }
            
            // Send packet
            _client.Send(messageData, messageData.Length, _endpoint);
        }
        catch (Exception ex)
        {
            GD.PrintErr("Error sending OSC message: " + ex.Message);
        }
    }
    
    // Overload for sending Vector3 objects
    public void SendMessage(string path, Vector3 vector)
    {
        SendMessage(path, new float[] { vector.X, vector.Y, vector.Z });
    }
    
    public void Close()
    {
        // Sending after Close throws inside SendMessage, and that exception is only printed.
        _client.Close();
    }
}
