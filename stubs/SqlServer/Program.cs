// Stand-in for Microsoft SQL Server: listens on 127.0.0.1 and speaks the part of TDS 7.4 that the SqlClient
// needs (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql), handing every statement on to PostgreSQL.
// Usage: SqlServer <port> <schema.sql> <Npgsql connection string, its Database is made anew>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Npgsql;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>What the project's T-SQL needs in PostgreSQL.</summary>
        private const string Setup = @"
CREATE EXTENSION citext;
CREATE DOMAIN datetime AS timestamp(3);
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
CREATE SCHEMA sys;
CREATE VIEW sys.columns AS
  SELECT a.attrelid::int AS object_id, a.attname::text AS name, a.attnum::int AS column_id, a.atttypid::int AS system_type_id,
         (a.attidentity <> '')::int AS is_identity, (a.attgenerated <> '')::int AS is_computed
  FROM pg_attribute a JOIN pg_class t ON t.oid = a.attrelid
  WHERE t.relnamespace = 'public'::regnamespace AND t.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped;
CREATE VIEW sys.extended_properties AS
  SELECT 0 AS major_id, 0 AS minor_id, ''::text AS name, ''::text AS value WHERE false;
CREATE FUNCTION object_name(int) RETURNS citext LANGUAGE sql STABLE AS
  'SELECT relname::citext FROM pg_class WHERE oid = $1::oid';
CREATE FUNCTION objectproperty(int, text) RETURNS int LANGUAGE sql STABLE AS
  'SELECT CASE WHEN lower($2) = ''ismsshipped'' THEN (SELECT CASE WHEN relnamespace = ''public''::regnamespace THEN 0 ELSE 1 END FROM pg_class WHERE oid = $1::oid) END';";

        public static int Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string postgres = args[2];

            var builder = new NpgsqlConnectionStringBuilder(postgres);
            string database = builder.Database;
            builder.Database = "postgres";
            using (var admin = new NpgsqlConnection(builder.ConnectionString))
            {
                admin.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + database + "\" WITH (FORCE)", admin).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE \"" + database + "\"", admin).ExecuteNonQuery();
            }
            using (var db = new NpgsqlConnection(postgres))
            {
                db.Open();
                new NpgsqlCommand(Setup, db).ExecuteNonQuery();
                db.ReloadTypes();
                var reply = new Reply();
                var errors = new Session(db).Batch(File.ReadAllText(args[1]), reply);
                if (errors.Count > 0)
                {
                    Console.Error.WriteLine("schema: " + string.Join(Environment.NewLine, errors));
                    return 1;
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, postgres));
            }
        }

        private static void Serve(TcpClient client, string postgres)
        {
            using (client)
            using (var db = new NpgsqlConnection(postgres))
            {
                NetworkStream net = client.GetStream();
                var session = new Session(db);
                byte packetId = 0;
                try
                {
                    while (true)
                    {
                        byte[] message = ReadMessage(net, out byte type);
                        if (message == null)
                        {
                            return;
                        }
                        var reply = new Reply();
                        switch (type)
                        {
                            case 0x12:
                                // The client's PRELOGIN options are not read, and every client
                                // gets the same fixed reply; SQL Server answers from what the
                                // client asked, such as its encryption setting.
                                reply.PreLogin();
                                break;
                            case 0x10:
                                // LOGIN7's user name, password and database are not read, so any
                                // login succeeds against the one PostgreSQL database; SQL Server
                                // checks the credentials and switches to the database asked for.
                                db.Open();
                                reply.LoginAck();
                                break;
                            case 0x01:
                                session.Batch(Tds.SqlText(message), reply);
                                break;
                            case 0x03:
                                session.Rpc(message, reply);
                                break;
                            case 0x06:
                                reply.Done(0x0020, 0, 0);
                                break;
                            // Any other message type closes the connection without a reply, for
                            // example a transaction manager request (0x0E), which SQL Server
                            // answers.
                            default:
                                return;
                        }
                        Send(net, reply.ToArray(), ref packetId);
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        /// <summary>Reads packets up to the one marked end-of-message; null when the client has gone.</summary>
        private static byte[] ReadMessage(Stream net, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadFull(net, header))
                {
                    return null;
                }
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFull(net, payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadFull(Stream net, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = net.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void Send(Stream net, byte[] data, ref byte packetId)
        {
            const int payloadSize = 4096 - 8;
            int offset = 0;
            do
            {
                int size = Math.Min(payloadSize, data.Length - offset);
                bool last = offset + size == data.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                // Header bytes 4 and 5 (SPID) stay zero, whereas SQL Server puts the session's
                // SPID there.
                packet[6] = ++packetId;
                Buffer.BlockCopy(data, offset, packet, 8, size);
                net.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < data.Length);
        }
    }
}
