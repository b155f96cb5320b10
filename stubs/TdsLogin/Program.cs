// Stand-in for the CommServ database (SQL Server): it speaks only the TDS login on loopback, answering PRELOGIN
// and LOGIN7, accepts the one user and password it is started with, refuses others with a login-failed error,
// and serves nothing else. Usage: mono TdsLogin.exe <port> <user> <password>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class TdsLogin
{
    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, args[1], args[2])).Start();
        }
    }

    static void Serve(TcpClient client, string user, string password)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
            try
            {
                while (true)
                {
                    byte[] header = Read(stream, 8);
                    byte[] message = Read(stream, (header[2] << 8 | header[3]) - 8);
                    if (header[0] == 0x12)
                        // VERSION and ENCRYPTION options, then the version and 0x02: encryption not supported.
                        Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                    else if (header[0] == 0x10)
                        Send(stream, LoginResponse(Field(message, 40, false), Field(message, 44, true), user, password));
                    else
                        return;
                }
            }
            catch (IOException) { }
    }

    // A LOGIN7 text field from its offset and length (in characters); a password's bytes are XORed with 0xA5
    // and have their nibbles swapped.
    static string Field(byte[] login, int at, bool password)
    {
        int offset = login[at] | login[at + 1] << 8, length = 2 * (login[at + 2] | login[at + 3] << 8);
        var text = new byte[length];
        for (int i = 0; i < length; i++)
        {
            int b = login[offset + i] ^ (password ? 0xA5 : 0);
            text[i] = (byte)(password ? b << 4 | b >> 4 : b);
        }
        return Encoding.Unicode.GetString(text);
    }

    // LOGINACK then DONE when the user and password match, else ERROR 18456 then DONE with its error bit.
    static byte[] LoginResponse(string givenUser, string givenPassword, string user, string password)
    {
        bool accepted = givenUser == user && givenPassword == password;
        var token = new BinaryWriter(new MemoryStream());
        if (accepted)
        {
            token.Write((byte)1);
            token.Write(new byte[] { 0x74, 0, 0, 4 });
            Text(token, "TdsLogin", false);
            token.Write(new byte[] { 1, 0, 0, 0 });
        }
        else
        {
            token.Write(18456);
            token.Write((byte)1);
            token.Write((byte)14);
            Text(token, $"Login failed for user '{givenUser}'.", true);
            Text(token, "", false);
            Text(token, "", false);
            token.Write(0);
        }
        var response = new BinaryWriter(new MemoryStream());
        response.Write(accepted ? (byte)0xAD : (byte)0xAA);
        response.Write((short)token.BaseStream.Length);
        response.Write(((MemoryStream)token.BaseStream).ToArray());
        response.Write((byte)0xFD);
        response.Write((short)(accepted ? 0 : 2));
        response.Write((short)0);
        response.Write(0L);
        return ((MemoryStream)response.BaseStream).ToArray();
    }

    // UTF-16 text after its length in characters, in one byte or, when long, in two.
    static void Text(BinaryWriter writer, string text, bool longLength)
    {
        if (longLength)
            writer.Write((short)text.Length);
        else
            writer.Write((byte)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Send(Stream stream, byte[] data)
    {
        int length = data.Length + 8;
        stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
        stream.Write(data, 0, data.Length);
    }

    static byte[] Read(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0)
                throw new EndOfStreamException();
        return buffer;
    }
}
