// Stand-in for Microsoft SQL Server: the TDS tokens it reads and writes, and the statements it runs in PostgreSQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public static class Tds
    {
        /// <summary>The collation sent with every string: Latin1_General, case-insensitive.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        /// <summary>A batch's text, after its ALL_HEADERS.</summary>
        public static string SqlText(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        /// <summary>One RPC parameter's TYPE_INFO and value, for the types the client sends.</summary>
        public static object ReadValue(BinaryReader r)
        {
            // Only INTN, NVARCHAR, DECIMALN/NUMERICN and DATETIMN parameters are read; any other
            // type, such as BITN, FLTN or BIGVARBINARY, throws NotSupportedException, where SQL
            // Server accepts every TDS type.
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                {
                    r.ReadByte();
                    int length = r.ReadByte();
                    return length == 0 ? null : length == 8 ? r.ReadInt64() : (object)r.ReadInt32();
                }
                case 0xE7: // NVARCHAR
                {
                    ushort max = r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    if (max == 0xFFFF)
                    {
                        return ReadPlp(r);
                    }
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    r.ReadByte();
                    r.ReadByte();
                    byte scale = r.ReadByte();
                    int length = r.ReadByte();
                    if (length == 0)
                    {
                        return null;
                    }
                    bool positive = r.ReadByte() == 1;
                    var magnitude = new BigInteger(r.ReadBytes(length - 1), isUnsigned: true);
                    decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                    return positive ? value : -value;
                }
                case 0x6F: // DATETIMN
                {
                    r.ReadByte();
                    int length = r.ReadByte();
                    if (length == 0)
                    {
                        return null;
                    }
                    int days = r.ReadInt32();
                    uint ticks = r.ReadUInt32();
                    return Epoch.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
                }
                default:
                    throw new NotSupportedException("Tipo TDS no soportado: 0x" + type.ToString("X2"));
            }
        }

        private static string ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var bytes = new MemoryStream();
            for (uint chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
            {
                bytes.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            }
            return Encoding.Unicode.GetString(bytes.ToArray());
        }

        /// <summary>A value as PostgreSQL reads it from text, so that it converts it as SQL Server would.</summary>
        public static object ToText(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case DateTime date:
                    return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static void WriteDateTime(BinaryWriter w, DateTime value)
        {
            w.Write((int)(value.Date - Epoch).TotalDays);
            w.Write((uint)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3));
        }

        /// <summary>A decimal as the sign byte and 16-byte magnitude of a DECIMALN of the given scale.</summary>
        public static void WriteDecimal(BinaryWriter w, decimal value, int scale)
        {
            var magnitude = BigInteger.Abs(new BigInteger(Math.Round(value, scale) * (decimal)BigInteger.Pow(10, scale)));
            w.Write((byte)(value < 0 ? 0 : 1));
            var bytes = new byte[16];
            magnitude.ToByteArray(isUnsigned: true).CopyTo(bytes, 0);
            w.Write(bytes);
        }

        public static int Scale(decimal value)
        {
            return (decimal.GetBits(value)[3] >> 16) & 0xFF;
        }
    }

    /// <summary>The tokens of one reply message.</summary>
    public class Reply
    {
        private readonly MemoryStream data = new MemoryStream();
        private readonly BinaryWriter w;

        public Reply()
        {
            w = new BinaryWriter(data, Encoding.Unicode);
        }

        public byte[] ToArray() => data.ToArray();

        /// <summary>Version 15.0.2000 and no encryption (0x02): the client then stays on plain TCP.</summary>
        public void PreLogin()
        {
            w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF });
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
        }

        public void LoginAck()
        {
            const string program = "Microsoft SQL Server";
            // The login reply carries only LOGINACK, the collation ENVCHANGE and DONE; SQL Server
            // also sends ENVCHANGE tokens for database, language and packet size, plus
            // informational messages.
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)0x01);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(program);
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            // ENVCHANGE collation: without it the client fails on every string parameter.
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Tds.Collation.Length));
            w.Write((byte)0x07);
            w.Write((byte)Tds.Collation.Length);
            w.Write(Tds.Collation);
            w.Write((byte)0x00);
            Done(0, 0, 0);
        }

        /// <summary>Status 0x10 carries the count; command 0xC1 (SELECT) keeps it out of ExecuteNonQuery's result.</summary>
        public void Done(ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        public void Error(string message)
        {
            const string server = "SqlServerStandIn";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar("");
            w.Write(1);
        }

        /// <summary>COLMETADATA and one ROW a row: whole numbers as INTN, decimals as DECIMALN, dates as DATETIMN, the rest as NVARCHAR.</summary>
        public void Rows(NpgsqlDataReader reader, bool more)
        {
            int count = reader.FieldCount;
            var types = Enumerable.Range(0, count).Select(reader.GetFieldType).ToArray();
            // Column types follow each field's .NET type: bool, float and double columns, among
            // others, fall to NVARCHAR text, where SQL Server sends BITN or FLTN.
            byte[] kinds = types.Select(t => t == typeof(int) || t == typeof(short) || t == typeof(long) ? (byte)0x26
                                           : t == typeof(decimal) ? (byte)0x6A
                                           : t == typeof(DateTime) ? (byte)0x6F
                                           : (byte)0xE7).ToArray();
            byte[] sizes = types.Select(t => t == typeof(long) ? (byte)8 : (byte)4).ToArray();
            var schema = reader.GetColumnSchema();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            var scales = Enumerable.Range(0, count).Select(i => kinds[i] != 0x6A ? 0
                : schema[i].NumericScale ?? rows.Select(row => row[i] is decimal d ? Tds.Scale(d) : 0).DefaultIfEmpty().Max()).ToArray();

            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                w.Write(0);
                // Every column is flagged nullable; SQL Server clears this flag for NOT NULL
                // columns.
                w.Write((ushort)0x0001);
                switch (kinds[i])
                {
                    case 0x26:
                        w.Write(new byte[] { 0x26, sizes[i] });
                        break;
                    case 0x6A:
                        // Every decimal column is declared with precision 38, and every text
                        // column below as NVARCHAR(8000) in the fixed collation; SQL Server sends
                        // each column's declared type and length.
                        w.Write(new byte[] { 0x6A, 17, 38, (byte)scales[i] });
                        break;
                    case 0x6F:
                        w.Write(new byte[] { 0x6F, 8 });
                        break;
                    default:
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Tds.Collation);
                        break;
                }
                BVarChar(reader.GetName(i));
            }

            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    object value = row[i];
                    bool isNull = value == null || value is DBNull;
                    if (kinds[i] == 0x26)
                    {
                        w.Write(isNull ? (byte)0 : sizes[i]);
                        if (!isNull && sizes[i] == 8) w.Write(Convert.ToInt64(value));
                        if (!isNull && sizes[i] == 4) w.Write(Convert.ToInt32(value));
                    }
                    else if (kinds[i] == 0x6A)
                    {
                        w.Write((byte)(isNull ? 0 : 17));
                        if (!isNull) Tds.WriteDecimal(w, (decimal)value, scales[i]);
                    }
                    else if (kinds[i] == 0x6F)
                    {
                        w.Write((byte)(isNull ? 0 : 8));
                        if (!isNull) Tds.WriteDateTime(w, (DateTime)value);
                    }
                    else if (isNull)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done((ushort)(0x10 | (more ? 0x01 : 0)), 0xC1, rows.Count);
        }

        private void BVarChar(string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }

    /// <summary>One client's statements, run on its own PostgreSQL connection.</summary>
    public class Session
    {
        private readonly NpgsqlConnection db;

        public Session(NpgsqlConnection db)
        {
            this.db = db;
        }

        /// <summary>Runs each statement of a batch; returns the errors PostgreSQL gave.</summary>
        public List<string> Batch(string sql, Reply reply)
        {
            var errors = new List<string>();
            var statements = TSql.Statements(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                Execute(statements[i], new List<string>(), new List<object>(), reply, i < statements.Count - 1, errors);
            }
            if (statements.Count == 0)
            {
                reply.Done(0, 0, 0);
            }
            return errors;
        }

        /// <summary>sp_executesql: @stmt, @params, then the values named by @params.</summary>
        public void Rpc(byte[] message, Reply reply)
        {
            var errors = new List<string>();
            int headers = BitConverter.ToInt32(message, 0);
            var r = new BinaryReader(new MemoryStream(message, headers, message.Length - headers));
            // Only sp_executesql, named by its procedure id 10, is accepted; a procedure sent by
            // name, or any other id, gets an error, where SQL Server runs it.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                reply.Error("Solo se admite sp_executesql");
                reply.Done(0x02, 0, 0);
                return;
            }
            r.ReadUInt16();
            var names = new List<string>();
            var values = new List<object>();
            try
            {
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    // Each parameter's status byte is skipped, so output parameters return
                    // nothing; SQL Server sends RETURNVALUE tokens for them.
                    r.ReadByte();
                    names.Add(name);
                    values.Add(Tds.ReadValue(r));
                }
            }
            catch (NotSupportedException ex)
            {
                reply.Error(ex.Message);
                reply.Done(0x02, 0, 0);
                return;
            }
            Execute((string)values[0], names.Skip(2).ToList(), values.Skip(2).ToList(), reply, false, errors);
        }

        private void Execute(string statement, List<string> names, List<object> values, Reply reply, bool more, List<string> errors)
        {
            try
            {
                using (var command = new NpgsqlCommand(TSql.ToPostgres(statement, names), db))
                {
                    foreach (object value in values)
                    {
                        // SQL Server ignores a parameter that the statement does not use; PostgreSQL
                        // needs a type for it.
                        bool used = Regex.IsMatch(command.CommandText, @"\$" + (command.Parameters.Count + 1) + @"(?!\d)");
                        command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = used ? NpgsqlDbType.Unknown : NpgsqlDbType.Text, Value = Tds.ToText(value) });
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0)
                        {
                            reply.Rows(reader, more);
                        }
                        else
                        {
                            reply.Done((ushort)((reader.RecordsAffected >= 0 ? 0x10 : 0) | (more ? 0x01 : 0)), 0, Math.Max(reader.RecordsAffected, 0));
                        }
                    }
                }
            }
            catch (NpgsqlException ex)
            {
                string message = ex is PostgresException pg ? pg.MessageText : ex.Message;
                errors.Add(message + " [" + statement.Trim() + "]");
                reply.Error(message);
                reply.Done((ushort)(0x02 | (more ? 0x01 : 0)), 0, 0);
            }
        }
    }
}
