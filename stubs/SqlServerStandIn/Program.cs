// A stand-in for SQL Server, which cannot be had here. It runs no SQL: it speaks as much TDS 7.x
// (the SQL Server wire protocol) as System.Data.SqlClient needs for SqlDataAdapter.Fill, and answers
// each SQL batch or RPC request with one result set of NVARCHAR columns and one row: "CommandText"
// holding the statement or the procedure's name, then a column per parameter, named without '@',
// holding the value it received.
// Usage: SqlServerStandIn [port]; it listens on 127.0.0.1, on a free port when none is given, and
// prints "Listening on 127.0.0.1:PORT".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        // Latin1_General_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 0);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                byte type;
                byte[] message;
                try
                {
                    while ((message = Read(stream, out type)) != null)
                        Send(stream, Answer(type, message));
                }
                catch (IOException)
                {
                    // The client dropped the connection.
                }
            }
        }

        static byte[] Answer(byte type, byte[] message)
        {
            switch (type)
            {
                case 0x12: // PRELOGIN: VERSION and ENCRYPTION (not supported), then the terminator.
                    return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
                case 0x10: // LOGIN7: any login is accepted, at the TDS version the client asked for.
                    return LoginAck(new[] { message[7], message[6], message[5], message[4] });
                case 0x01: // SQL batch: the headers, then the statement.
                    int headers = BitConverter.ToInt32(message, 0);
                    return Result(new List<KeyValuePair<string, string>> {
                        new KeyValuePair<string, string>("CommandText", Encoding.Unicode.GetString(message, headers, message.Length - headers)) }, 0xFD);
                case 0x03: // RPC
                    return Result(Rpc(message), 0xFE);
                case 0x06: // attention
                    return Tokens(w => Done(w, 0xFD, 0x20, 0));
                default:
                    throw new NotSupportedException("TDS packet type 0x" + type.ToString("X2"));
            }
        }

        // One message: its packets' payloads, up to the one marked end of message.
        static byte[] Read(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        // A tabular result, in packets no larger than the 4096 bytes every client accepts.
        static void Send(Stream stream, byte[] message)
        {
            const int size = 4096 - 8;
            byte id = 1;
            for (int offset = 0; offset < message.Length; offset += size, id++)
            {
                int length = Math.Min(size, message.Length - offset);
                var status = (byte)(offset + size >= message.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 }, 0, 8);
                stream.Write(message, offset, length);
            }
        }

        static byte[] Tokens(Action<BinaryWriter> write)
        {
            var message = new MemoryStream();
            using (var writer = new BinaryWriter(message))
                write(writer);
            return message.ToArray();
        }

        static byte[] LoginAck(byte[] tdsVersion)
        {
            var name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            return Tokens(w =>
            {
                w.Write((byte)0xE3); // ENVCHANGE: the collation
                w.Write((ushort)8);
                w.Write((byte)7);
                w.Write((byte)5);
                w.Write(Collation);
                w.Write((byte)0);
                w.Write((byte)0xAD); // LOGINACK
                w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
                w.Write((byte)1);
                w.Write(tdsVersion);
                w.Write((byte)(name.Length / 2));
                w.Write(name);
                w.Write(new byte[] { 15, 0, 0, 0 });
                Done(w, 0xFD, 0, 0);
            });
        }

        // An RPC request: sp_executesql (by name or by its id, 10), whose statement and parameter
        // declarations come first, or a stored procedure by name. Only NVARCHAR parameters are read;
        // one sent as its default (status 0x02) is not supplied, so it gets no column.
        static List<KeyValuePair<string, string>> Rpc(byte[] message)
        {
            int position = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, position);
            position += 2;
            string name = null;
            if (nameLength == 0xFFFF)
                position += 2;
            else
            {
                name = Encoding.Unicode.GetString(message, position, nameLength * 2);
                position += nameLength * 2;
            }
            position += 2;

            var received = new List<KeyValuePair<string, string>>();
            while (position < message.Length)
            {
                var parameter = Encoding.Unicode.GetString(message, position + 1, message[position] * 2).TrimStart('@');
                position += 1 + message[position] * 2 + 1;
                bool supplied = (message[position - 1] & 0x02) == 0;
                if (message[position] != 0xE7)
                    throw new NotSupportedException("RPC parameter of TDS type 0x" + message[position].ToString("X2"));
                bool plp = BitConverter.ToUInt16(message, position + 1) == 0xFFFF;
                position += 1 + 2 + 5;
                var value = plp ? ReadPlp(message, ref position) : ReadShort(message, ref position);
                if (supplied)
                    received.Add(new KeyValuePair<string, string>(parameter, value));
            }

            var columns = new List<KeyValuePair<string, string>>();
            if (name == null || name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                columns.Add(new KeyValuePair<string, string>("CommandText", received[0].Value));
                received.RemoveRange(0, Math.Min(2, received.Count));
            }
            else
                columns.Add(new KeyValuePair<string, string>("CommandText", name));
            columns.AddRange(received);
            return columns;
        }

        static string ReadShort(byte[] message, ref int position)
        {
            int length = BitConverter.ToUInt16(message, position);
            position += 2;
            if (length == 0xFFFF)
                return null;
            position += length;
            return Encoding.Unicode.GetString(message, position - length, length);
        }

        // A value in chunks: its total length (all ones for NULL), then chunks up to one of length 0.
        static string ReadPlp(byte[] message, ref int position)
        {
            bool isNull = BitConverter.ToUInt64(message, position) == ulong.MaxValue;
            position += 8;
            if (isNull)
                return null;
            var value = new StringBuilder();
            for (int length; (length = BitConverter.ToInt32(message, position)) != 0; position += length)
            {
                position += 4;
                value.Append(Encoding.Unicode.GetString(message, position, length));
            }
            position += 4;
            return value.ToString();
        }

        static byte[] Result(List<KeyValuePair<string, string>> columns, byte done)
        {
            return Tokens(w =>
            {
                w.Write((byte)0x81); // COLMETADATA
                w.Write((ushort)columns.Count);
                foreach (var column in columns)
                {
                    w.Write(0u);
                    w.Write((ushort)0x0001); // nullable
                    w.Write((byte)0xE7); // NVARCHAR(4000)
                    w.Write((ushort)8000);
                    w.Write(Collation);
                    w.Write((byte)column.Key.Length);
                    w.Write(Encoding.Unicode.GetBytes(column.Key));
                }
                w.Write((byte)0xD1); // ROW
                foreach (var column in columns)
                {
                    var value = column.Value == null ? null : Encoding.Unicode.GetBytes(column.Value);
                    w.Write((ushort)(value == null ? 0xFFFF : value.Length));
                    if (value != null)
                        w.Write(value);
                }
                Done(w, done, 0x10, 1);
            });
        }

        // DONE or DONEPROC: status, current command, row count.
        static void Done(BinaryWriter w, byte token, ushort status, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }
    }
}
