// Stand-in for Microsoft SQL Server, which can't be had here: speaks TDS 7.4 on a loopback port to
// SqlClient (plain text, no encryption) and runs what it gets on SqlEngine. Takes SQL batches and
// sp_executesql calls, answers rows typed from the declared column types, and errors as SQL
// errors.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    #region TdsServer
    public class TdsServer : IDisposable
    {
        #region Variables
        private const int PacketSize = 4096;
        private readonly TcpListener m_Listener;
        private readonly SqlEngine m_Engine;

        public int Port { get; }
        #endregion Variables

        #region Constructor
        /// <summary>
        /// Port 0 takes a free port.
        /// </summary>
        public TdsServer(int Port, SqlEngine Engine)
        {
            m_Engine = Engine;
            m_Listener = new TcpListener(IPAddress.Loopback, Port);
            m_Listener.Start();
            this.Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            new Thread(this.Listen) { IsBackground = true }.Start();
        }
        #endregion Constructor

        #region Connections
        private void Listen()
        {
            while (true)
            {
                TcpClient Client;
                try
                {
                    Client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                new Thread(() => this.Serve(Client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient Client)
        {
            SqliteConnection Database = null;

            try
            {
                using (Client)
                using (NetworkStream Stream = Client.GetStream())
                {
                    byte Type;
                    byte[] Message;
                    while ((Message = Read(Stream, out Type)) != null)
                    {
                        switch (Type)
                        {
                            case 0x12:
                                Send(Stream, PreLogin());
                                break;
                            case 0x10:
                                int Offset = BitConverter.ToUInt16(Message, 68);
                                string Name = Encoding.Unicode.GetString(Message, Offset, 2 * BitConverter.ToUInt16(Message, 70));
                                // Any login is accepted without checking its user or password,
                                // unlike SQL Server. The database it names, or master when it
                                // names none, is created on first use, where SQL Server would
                                // refuse an unknown database.
                                Database = m_Engine.Open(string.IsNullOrEmpty(Name) ? "master" : Name);
                                Send(Stream, Login(Name));
                                break;
                            case 0x01:
                                int Headers = BitConverter.ToInt32(Message, 0);
                                Send(Stream, this.Execute(Database, Encoding.Unicode.GetString(Message, Headers, Message.Length - Headers), null, 0xFD));
                                break;
                            case 0x03:
                                Send(Stream, this.Rpc(Database, Message));
                                break;
                            case 0x06:
                                BinaryWriter Writer = new BinaryWriter(new MemoryStream());
                                Done(Writer, 0xFD, 0x0020, 0, 0);
                                Send(Stream, Writer);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("TdsServer: " + e.Message);
            }
            finally
            {
                Database?.Dispose();
            }
        }

        /// <summary>
        /// One message, joined from its packets; null when the client has gone.
        /// </summary>
        private static byte[] Read(Stream Stream, out byte Type)
        {
            MemoryStream Message = new MemoryStream();
            byte[] Header = new byte[8];
            Type = 0;

            do
            {
                if (!ReadAll(Stream, Header, 8))
                {
                    return null;
                }

                Type = Header[0];
                byte[] Data = new byte[((Header[2] << 8) | Header[3]) - 8];
                if (!ReadAll(Stream, Data, Data.Length))
                {
                    return null;
                }
                Message.Write(Data, 0, Data.Length);
            }
            while ((Header[1] & 0x01) == 0);

            return Message.ToArray();
        }

        private static bool ReadAll(Stream Stream, byte[] Buffer, int Count)
        {
            for (int Done = 0, Read; Done < Count; Done += Read)
            {
                if ((Read = Stream.Read(Buffer, Done, Count - Done)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the tokens written as tabular result packets.
        /// </summary>
        private static void Send(Stream Stream, BinaryWriter Writer)
        {
            byte[] Data = ((MemoryStream)Writer.BaseStream).ToArray();
            byte Packet = 1;

            for (int Offset = 0; (Offset < Data.Length) || (Offset == 0); Offset += PacketSize - 8)
            {
                int Length = Math.Min(PacketSize - 8, Data.Length - Offset);
                bool bLast = (Offset + Length) >= Data.Length;
                Stream.Write(new byte[] { 0x04, (byte)(bLast ? 1 : 0), (byte)((Length + 8) >> 8), (byte)(Length + 8), 0, 0, Packet++, 0 }, 0, 8);
                Stream.Write(Data, Offset, Length);
                if (bLast)
                {
                    break;
                }
            }
        }
        #endregion Connections

        #region Login
        /// <summary>
        /// Version 15.0 and encryption not supported.
        /// </summary>
        private static BinaryWriter PreLogin()
        {
            BinaryWriter Writer = new BinaryWriter(new MemoryStream());
            Writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
            return Writer;
        }

        private static BinaryWriter Login(string Database)
        {
            BinaryWriter Writer = new BinaryWriter(new MemoryStream());

            Writer.Write((byte)0xE3);
            Writer.Write((ushort)(3 + 2 * Database.Length));
            Writer.Write((byte)1);
            BVarChar(Writer, Database);
            Writer.Write((byte)0);
            Writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });

            const string Program = "SQL Server stand-in";
            Writer.Write((byte)0xAD);
            Writer.Write((ushort)(10 + 2 * Program.Length));
            Writer.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
            BVarChar(Writer, Program);
            Writer.Write(new byte[] { 15, 0, 0, 0 });

            Done(Writer, 0xFD, 0, 0, 0);
            return Writer;
        }
        #endregion Login

        #region Commands
        /// <summary>
        /// An sp_executesql call: @stmt, @params, then the values.
        /// </summary>
        private BinaryWriter Rpc(SqliteConnection Database, byte[] Message)
        {
            int Position = BitConverter.ToInt32(Message, 0);
            ushort NameLength = BitConverter.ToUInt16(Message, Position);
            // The procedure name or id is skipped unread, so every RPC runs as sp_executesql,
            // unlike SQL Server, which runs the procedure that is named.
            Position += ((NameLength == 0xFFFF) ? 4 : 2 + 2 * NameLength) + 2;

            List<object> Values = new List<object>();
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            while (Position < Message.Length)
            {
                string Name = Encoding.Unicode.GetString(Message, Position + 1, 2 * Message[Position]);
                Position += 2 + 2 * Message[Position];
                Values.Add(ReadValue(Message, ref Position));

                // The first value is the statement and the second the @params declaration, which
                // is never parsed. Parameter types come from the values sent, not from the
                // declaration as in SQL Server.
                if (Values.Count > 2)
                {
                    Parameters[Name] = Values[Values.Count - 1];
                }
            }
            string Statement = (string)Values[0];

            BinaryWriter Writer = this.Execute(Database, Statement, Parameters, 0xFF);
            Writer.Write((byte)0x79);
            Writer.Write(0);
            Done(Writer, 0xFE, 0, 0xE0, 0);
            return Writer;
        }

        private static object ReadValue(byte[] Message, ref int Position)
        {
            byte Type = Message[Position++];
            int Length;

            if ((Type == 0xE7) || (Type == 0xA7))
            {
                bool bPlp = BitConverter.ToUInt16(Message, Position) == 0xFFFF;
                Position += 7;
                MemoryStream Text = new MemoryStream();

                if (bPlp)
                {
                    if (BitConverter.ToUInt64(Message, Position) == ulong.MaxValue)
                    {
                        Position += 8;
                        return null;
                    }
                    for (Position += 8; (Length = BitConverter.ToInt32(Message, Position)) != 0; Position += 4 + Length)
                    {
                        Text.Write(Message, Position + 4, Length);
                    }
                    Position += 4;
                }
                else
                {
                    Length = BitConverter.ToUInt16(Message, Position);
                    Position += 2;
                    if (Length == 0xFFFF)
                    {
                        return null;
                    }
                    Text.Write(Message, Position, Length);
                    Position += Length;
                }

                return ((Type == 0xE7) ? Encoding.Unicode : Encoding.UTF8).GetString(Text.ToArray());
            }

            Length = Message[Position + 1];
            Position += 2 + Length;
            int Start = Position - Length;
            if (Length == 0)
            {
                return null;
            }

            switch (Type)
            {
                case 0x26:
                    return (Length == 1) ? Message[Start] : (Length == 2) ? BitConverter.ToInt16(Message, Start) : (Length == 4) ? BitConverter.ToInt32(Message, Start) : BitConverter.ToInt64(Message, Start);
                case 0x68:
                    return Message[Start] != 0;
                case 0x6D:
                    return (Length == 4) ? BitConverter.ToSingle(Message, Start) : BitConverter.ToDouble(Message, Start);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(Message, Start)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(Message, Start + 4) / 0.3));
                default:
                    throw new NotSupportedException("TDS type 0x" + Type.ToString("X2"));
            }
        }

        /// <summary>
        /// Each result set as COLMETADATA, ROWs and a DONE (DoneToken) with its count, then a
        /// closing DONE; an error as ERROR and DONE.
        /// </summary>
        private BinaryWriter Execute(SqliteConnection Database, string Sql, IDictionary<string, object> Parameters, byte DoneToken)
        {
            BinaryWriter Writer = new BinaryWriter(new MemoryStream());
            bool bResults = false;
            long Changed = 0;

            try
            {
                using (SqliteCommand Command = SqlEngine.Prepare(Database, Sql, Parameters))
                using (SqliteDataReader Reader = Command?.ExecuteReader())
                {
                    for (bool bMore = (Reader != null); bMore; bMore = Reader.NextResult())
                    {
                        if (Reader.FieldCount > 0)
                        {
                            bResults = true;
                            char[] Types = Columns(Writer, Reader);
                            long Rows = 0;
                            for (; Reader.Read(); Rows++)
                            {
                                Row(Writer, Reader, Types);
                            }
                            Done(Writer, DoneToken, 0x0011, 0xC1, Rows);
                        }
                    }

                    Changed = (Reader != null) ? Math.Max(0, Reader.RecordsAffected) : 0;
                }

                // The closing DONE carries the count of changed rows only when no result set came.
                Done(Writer, DoneToken, (ushort)(((DoneToken == 0xFF) ? 0x0001 : 0) | (bResults ? 0 : 0x0010)), 0xC5, bResults ? 0 : Changed);
            }
            catch (Exception e)
            {
                // On an error, all output of the batch is dropped, including result sets already
                // written, unlike SQL Server, which sends those before the error. Statements that
                // already ran keep their changes.
                Writer.BaseStream.SetLength(0);
                string Text = e.Message;
                Writer.Write((byte)0xAA);
                Writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * Text.Length + 1 + 1 + 4));
                // Every error goes out with the same fixed number and the same fixed bytes after
                // it, whatever its cause, with the exception's message as its text; SQL Server
                // gives each error its own number.
                Writer.Write(50000);
                Writer.Write(new byte[] { 1, 16 });
                Writer.Write((ushort)Text.Length);
                Writer.Write(Encoding.Unicode.GetBytes(Text));
                Writer.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                Done(Writer, DoneToken, 0x0002, 0, 0);
            }

            return Writer;
        }

        /// <summary>
        /// The COLMETADATA of the result; each column is typed from its declared type: D datetime,
        /// B bit, I int, L bigint, F float, S nvarchar(max). All are nullable.
        /// </summary>
        private static char[] Columns(BinaryWriter Writer, SqliteDataReader Reader)
        {
            char[] Types = new char[Reader.FieldCount];

            Writer.Write((byte)0x81);
            Writer.Write((ushort)Reader.FieldCount);
            for (int i = 0; i < Reader.FieldCount; i++)
            {
                string Declared = Reader.GetDataTypeName(i).ToUpperInvariant();
                // Types are matched by substrings of the declared type name, unlike SQL Server,
                // which keeps each declared type. A SMALLINT or TINYINT column goes out as a
                // 4-byte int, and a DECIMAL or NVARCHAR(50) column goes out as nvarchar(max) text.
                Types[i] = (Declared.Contains("DATE") || Declared.Contains("TIME")) ? 'D' : Declared.Contains("BIT") ? 'B' : (Declared.Contains("BIGINT") || (Declared == "INTEGER")) ? 'L' : Declared.Contains("INT") ? 'I' : (Declared.Contains("REAL") || Declared.Contains("FLOA") || Declared.Contains("DOUB")) ? 'F' : 'S';

                Writer.Write(0);
                Writer.Write((ushort)0x0001);
                switch (Types[i])
                {
                    case 'D': Writer.Write(new byte[] { 0x6F, 8 }); break;
                    case 'B': Writer.Write(new byte[] { 0x68, 1 }); break;
                    case 'I': Writer.Write(new byte[] { 0x26, 4 }); break;
                    case 'L': Writer.Write(new byte[] { 0x26, 8 }); break;
                    case 'F': Writer.Write(new byte[] { 0x6D, 8 }); break;
                    default: Writer.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                }
                BVarChar(Writer, Reader.GetName(i));
            }

            return Types;
        }

        private static void Row(BinaryWriter Writer, SqliteDataReader Reader, char[] Types)
        {
            Writer.Write((byte)0xD1);
            for (int i = 0; i < Types.Length; i++)
            {
                object Value = Reader.IsDBNull(i) ? null : Reader.GetValue(i);

                if (Types[i] == 'S')
                {
                    if (Value == null)
                    {
                        Writer.Write(ulong.MaxValue);
                        continue;
                    }
                    byte[] Text = Encoding.Unicode.GetBytes(Convert.ToString(Value, CultureInfo.InvariantCulture));
                    Writer.Write((ulong)Text.Length);
                    if (Text.Length > 0)
                    {
                        Writer.Write(Text.Length);
                        Writer.Write(Text);
                    }
                    Writer.Write(0);
                }
                else if (Value == null)
                {
                    Writer.Write((byte)0);
                }
                else if (Types[i] == 'D')
                {
                    DateTime Date = SqlEngine.ToDate(Value);
                    Writer.Write((byte)8);
                    Writer.Write((int)(Date.Date - new DateTime(1900, 1, 1)).TotalDays);
                    Writer.Write((uint)Math.Round(Date.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else if (Types[i] == 'B')
                {
                    Writer.Write((byte)1);
                    Writer.Write((byte)((Convert.ToInt64(Value, CultureInfo.InvariantCulture) != 0) ? 1 : 0));
                }
                else if (Types[i] == 'I')
                {
                    Writer.Write((byte)4);
                    Writer.Write(Convert.ToInt32(Value, CultureInfo.InvariantCulture));
                }
                else if (Types[i] == 'L')
                {
                    Writer.Write((byte)8);
                    Writer.Write(Convert.ToInt64(Value, CultureInfo.InvariantCulture));
                }
                else
                {
                    Writer.Write((byte)8);
                    Writer.Write(Convert.ToDouble(Value, CultureInfo.InvariantCulture));
                }
            }
        }

        private static void BVarChar(BinaryWriter Writer, string Text)
        {
            Writer.Write((byte)Text.Length);
            Writer.Write(Encoding.Unicode.GetBytes(Text));
        }

        /// <summary>
        /// Command is 0xC1 for a SELECT, whose count SqlClient leaves out of the rows affected.
        /// </summary>
        private static void Done(BinaryWriter Writer, byte Token, ushort Status, ushort Command, long Count)
        {
            Writer.Write(Token);
            Writer.Write(Status);
            Writer.Write(Command);
            Writer.Write(Count);
        }
        #endregion Commands

        #region Dispose
        public void Dispose()
        {
            m_Listener.Stop();
        }
        #endregion Dispose
    }
    #endregion TdsServer
}
