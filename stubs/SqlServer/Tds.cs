// Part of the SQL Server stand-in: the TDS protocol side (packets, login with SQL or Windows
// authentication through NTLM in SPNEGO, requests and the tokens of the answers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
  /// <summary>
  /// Serves the TDS side of one client connection. TdsSession reads whole messages from the socket
  /// and dispatches them by packet type to the prelogin, login, batch, RPC and transaction manager
  /// handlers. Those handlers write their answer tokens into a fresh TokenWriter, whose Send splits
  /// them into packets of 4096 bytes. Statements go to SqlSession, and login picks its database
  /// through Catalog; a message whose first packet has the reset bit first restores the login
  /// database. Ntlm only locates the client's NTLM messages and builds the SPNEGO challenge.
  /// </summary>
  public enum ColType { Int, BigInt, Bit, DateTime, Decimal, Float, Guid, Binary, String }

  /// <summary>
  /// An error sent back to the client as an ERROR token.
  /// </summary>
  public class SqlError : Exception
  {
    public int Number;
    public byte Class;

    public SqlError(int number, byte errorClass, string message)
      : base(message)
    {
      Number = number;
      Class = errorClass;
    }
  }

  /// <summary>
  /// Builds the tokens of one answer and sends them in packets of at most 4096 bytes.
  /// </summary>
  public class TokenWriter
  {
    public const ushort More = 0x1, Failed = 0x2, Count = 0x10, Attention = 0x20;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream mBuffer = new MemoryStream();
    readonly BinaryWriter mOut;
    public bool InProc;

    public TokenWriter()
    {
      mOut = new BinaryWriter(mBuffer, Encoding.Unicode);
    }

    static void BVarChar(BinaryWriter w, string s)
    {
      w.Write((byte)s.Length);
      w.Write(Encoding.Unicode.GetBytes(s));
    }

    void Token(byte token, Action<BinaryWriter> body)
    {
      var part = new MemoryStream();
      body(new BinaryWriter(part, Encoding.Unicode));
      mOut.Write(token);
      mOut.Write((ushort)part.Length);
      mOut.Write(part.ToArray());
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
      Token(0xE3, w =>
      {
        w.Write(type);
        w.Write((byte)newValue.Length);
        w.Write(newValue);
        w.Write((byte)oldValue.Length);
        w.Write(oldValue);
      });
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
      Token(0xE3, w =>
      {
        w.Write(type);
        BVarChar(w, newValue);
        BVarChar(w, oldValue);
      });
    }

    public void LoginAck()
    {
      Token(0xAD, w =>
      {
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(w, "Microsoft SQL Server");
        var v = Program.Version.Split('.');
        int build = v.Length > 2 ? int.Parse(v[2]) : 0;
        w.Write(new[] { byte.Parse(v[0]), byte.Parse(v[1]), (byte)(build >> 8), (byte)build });
      });
    }

    public void Bytes(byte[] bytes)
    {
      mOut.Write(bytes);
    }

    public void Sspi(byte[] token)
    {
      mOut.Write((byte)0xED);
      mOut.Write((ushort)token.Length);
      mOut.Write(token);
    }

    public void Error(SqlError e)
    {
      Token(0xAA, w =>
      {
        w.Write(e.Number);
        w.Write((byte)1);
        w.Write(e.Class);
        w.Write((ushort)e.Message.Length);
        w.Write(Encoding.Unicode.GetBytes(e.Message));
        BVarChar(w, Environment.MachineName + "\\" + Program.Instance);
        BVarChar(w, "");
        // The line number is always 1 here, whereas SQL Server reports the line of the failing
        // statement within the batch.
        w.Write(1);
      });
    }

    /// <summary>
    /// Ends one statement: DONE in a batch, DONEINPROC inside sp_executesql.
    /// </summary>
    public void Done(ushort status, ushort command, long rows)
    {
      mOut.Write(InProc ? (byte)0xFF : (byte)0xFD);
      mOut.Write(status);
      mOut.Write(command);
      mOut.Write(rows);
    }

    /// <summary>
    /// Ends a request: the last DONE of a batch, or RETURNSTATUS and DONEPROC after a procedure.
    /// </summary>
    public void Final(bool failed)
    {
      ushort status = failed ? Failed : (ushort)0;
      if (InProc)
      {
        mOut.Write((byte)0x79);
        mOut.Write(failed ? 1 : 0);
        mOut.Write((byte)0xFE);
      }
      else
        mOut.Write((byte)0xFD);
      mOut.Write(status);
      mOut.Write((ushort)0);
      mOut.Write(0L);
    }

    public void Rows(string[] names, ColType[] types, List<object[]> rows)
    {
      int n = names.Length;
      var scale = new byte[n];
      var max = new bool[n];
      foreach (var row in rows)
        for (int i = 0; i < n; i++)
        {
          if (row[i] is decimal)
            scale[i] = Math.Max(scale[i], (byte)((decimal.GetBits((decimal)row[i])[3] >> 16) & 0xFF));
          if ((row[i] is string && ((string)row[i]).Length > 4000) || (row[i] is byte[] && ((byte[])row[i]).Length > 8000))
            max[i] = true;
        }
      mOut.Write((byte)0x81);
      mOut.Write((ushort)n);
      for (int i = 0; i < n; i++)
      {
        mOut.Write(0);
        mOut.Write((ushort)0x0009);
        switch (types[i])
        {
          case ColType.Int: mOut.Write(new byte[] { 0x26, 4 }); break;
          case ColType.BigInt: mOut.Write(new byte[] { 0x26, 8 }); break;
          case ColType.Bit: mOut.Write(new byte[] { 0x68, 1 }); break;
          case ColType.DateTime: mOut.Write(new byte[] { 0x6F, 8 }); break;
          case ColType.Float: mOut.Write(new byte[] { 0x6D, 8 }); break;
          case ColType.Guid: mOut.Write(new byte[] { 0x24, 16 }); break;
          case ColType.Decimal: mOut.Write(new byte[] { 0x6A, 17, 38, scale[i] }); break;
          case ColType.Binary: mOut.Write((byte)0xA5); mOut.Write(max[i] ? (ushort)0xFFFF : (ushort)8000); break;
          default: mOut.Write((byte)0xE7); mOut.Write(max[i] ? (ushort)0xFFFF : (ushort)8000); mOut.Write(Collation); break;
        }
        BVarChar(mOut, names[i]);
      }
      foreach (var row in rows)
      {
        mOut.Write((byte)0xD1);
        for (int i = 0; i < n; i++)
          Value(types[i], row[i], scale[i], max[i]);
      }
    }

    void Value(ColType type, object value, byte scale, bool max)
    {
      bool isNull = value == null || value is DBNull;
      if (type == ColType.String || type == ColType.Binary)
      {
        var bytes = isNull ? null : type == ColType.String ? Encoding.Unicode.GetBytes((string)value) : (byte[])value;
        if (!max)
        {
          mOut.Write(isNull ? (ushort)0xFFFF : (ushort)bytes.Length);
          if (!isNull)
            mOut.Write(bytes);
          return;
        }
        mOut.Write(isNull ? ulong.MaxValue : (ulong)bytes.Length);
        if (isNull)
          return;
        if (bytes.Length > 0)
        {
          mOut.Write(bytes.Length);
          mOut.Write(bytes);
        }
        mOut.Write(0);
        return;
      }
      if (isNull)
      {
        mOut.Write((byte)0);
        return;
      }
      switch (type)
      {
        case ColType.Int: mOut.Write((byte)4); mOut.Write((int)value); break;
        case ColType.BigInt: mOut.Write((byte)8); mOut.Write((long)value); break;
        case ColType.Bit: mOut.Write((byte)1); mOut.Write((bool)value ? (byte)1 : (byte)0); break;
        case ColType.Float: mOut.Write((byte)8); mOut.Write((double)value); break;
        case ColType.Guid: mOut.Write((byte)16); mOut.Write(((Guid)value).ToByteArray()); break;
        case ColType.DateTime:
          var t = (DateTime)value;
          mOut.Write((byte)8);
          mOut.Write((int)(t.Date - new DateTime(1900, 1, 1)).TotalDays);
          mOut.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
          break;
        case ColType.Decimal:
          var d = (decimal)value;
          var bits = decimal.GetBits(d);
          var magnitude = ((new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0])
            * BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
          var raw = magnitude.ToByteArray();
          mOut.Write((byte)17);
          mOut.Write(d < 0 ? (byte)0 : (byte)1);
          var field = new byte[16];
          Buffer.BlockCopy(raw, 0, field, 0, Math.Min(16, raw.Length));
          mOut.Write(field);
          break;
      }
    }

    public void Send(Stream stream)
    {
      var data = mBuffer.ToArray();
      int offset = 0;
      byte id = 1;
      do
      {
        int size = Math.Min(4096 - 8, data.Length - offset);
        bool last = offset + size >= data.Length;
        var header = new byte[] { 0x04, last ? (byte)1 : (byte)0, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 };
        stream.Write(header, 0, 8);
        stream.Write(data, offset, size);
        offset += size;
      } while (offset < data.Length);
      stream.Flush();
    }
  }

  /// <summary>
  /// One client connection: login, then requests until the client closes.
  /// </summary>
  public class TdsSession
  {
    readonly TcpClient mClient;
    readonly Stream mStream;
    readonly SqlSession mSql = new SqlSession();
    string mLoginDatabase;
    string mAttachFile;
    string mRequestedDatabase;
    bool mReset;

    public TdsSession(TcpClient client)
    {
      mClient = client;
      mStream = client.GetStream();
    }

    public void Run()
    {
      try
      {
        while (true)
        {
          byte type;
          var payload = ReadMessage(out type);
          if (payload == null)
            return;
          var w = new TokenWriter();
          if (mReset && mLoginDatabase != null)
            mSql.Reset(mLoginDatabase);
          switch (type)
          {
            case 0x12: PreLogin(w); break;
            case 0x10: Login7(payload, w); break;
            case 0x11: Authenticate(payload, w); break;
            case 0x01: Batch(payload, w); break;
            case 0x03: Rpc(payload, w); break;
            case 0x0E: TransactionManager(payload, w); break;
            case 0x06: w.Done(TokenWriter.Attention, 0, 0); break;
            default: return;
          }
          w.Send(mStream);
        }
      }
      catch (IOException)
      {
      }
      catch (Exception e)
      {
        Console.Error.WriteLine(e);
      }
      finally
      {
        mSql.Dispose();
        mClient.Close();
      }
    }

    byte[] ReadMessage(out byte type)
    {
      var message = new MemoryStream();
      type = 0;
      var header = new byte[8];
      while (true)
      {
        if (!ReadFully(header))
          return null;
        type = header[0];
        if (message.Length == 0)
          mReset = (header[1] & 0x08) != 0;
        var body = new byte[((header[2] << 8) | header[3]) - 8];
        if (!ReadFully(body))
          return null;
        message.Write(body, 0, body.Length);
        if ((header[1] & 1) != 0)
          return message.ToArray();
      }
    }

    bool ReadFully(byte[] buffer)
    {
      int read = 0;
      while (read < buffer.Length)
      {
        int n = mStream.Read(buffer, read, buffer.Length - read);
        if (n <= 0)
          return false;
        read += n;
      }
      return true;
    }

    /// <summary>
    /// Answers PRELOGIN: version, no encryption, no MARS.
    /// </summary>
    void PreLogin(TokenWriter w)
    {
      var data = new byte[] { 10, 50, 0x06, 0x40, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 };
      var options = new byte[] { 0, 6, 1, 1, 2, 1, 3, 4, 4, 1 };
      var body = new MemoryStream();
      int offset = options.Length / 2 * 5 + 1;
      for (int i = 0; i < options.Length; i += 2)
      {
        body.Write(new byte[] { options[i], (byte)(offset >> 8), (byte)offset, 0, options[i + 1] }, 0, 5);
        offset += options[i + 1];
      }
      body.WriteByte(0xFF);
      body.Write(data, 0, data.Length);
      w.Bytes(body.ToArray());
    }

    static string Field(byte[] p, int at, bool password = false)
    {
      int offset = BitConverter.ToUInt16(p, at);
      int length = BitConverter.ToUInt16(p, at + 2) * 2;
      var bytes = new byte[length];
      Buffer.BlockCopy(p, offset, bytes, 0, length);
      if (password)
        for (int i = 0; i < length; i++)
        {
          byte b = (byte)(bytes[i] ^ 0xA5);
          bytes[i] = (byte)((b << 4) | (b >> 4));
        }
      return Encoding.Unicode.GetString(bytes);
    }

    void Login7(byte[] p, TokenWriter w)
    {
      mRequestedDatabase = Field(p, 68);
      mAttachFile = Field(p, 82);
      int sspiOffset = BitConverter.ToUInt16(p, 78), sspiLength = BitConverter.ToUInt16(p, 80);
      if (sspiLength > 0)
      {
        var negotiate = Ntlm.Find(p, sspiOffset, sspiLength);
        w.Sspi(Ntlm.Challenge(negotiate == null ? 0 : BitConverter.ToUInt32(p, negotiate.Value + 12)));
        return;
      }
      string user = Field(p, 40);
      // Only the sa login with Program.SaPassword is accepted in this stub, unlike SQL Server,
      // which checks any SQL login it has defined.
      if (!string.Equals(user, "sa", StringComparison.OrdinalIgnoreCase) || Field(p, 44, true) != Program.SaPassword)
      {
        LoginFailed(w, new SqlError(18456, 14, string.Format("Login failed for user '{0}'.", user)));
        return;
      }
      CompleteLogin(w);
    }

    void Authenticate(byte[] p, TokenWriter w)
    {
      // In this stub, any message holding the NTLM signature completes the login. SQL Server
      // instead verifies the NTLM response against the Windows account and rejects a wrong one.
      if (Ntlm.Find(p, 0, p.Length) == null)
        LoginFailed(w, new SqlError(18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Windows authentication."));
      else
        CompleteLogin(w);
    }

    void LoginFailed(TokenWriter w, SqlError error)
    {
      w.Error(error);
      w.Final(true);
    }

    void CompleteLogin(TokenWriter w)
    {
      try
      {
        string database = mRequestedDatabase;
        if (!string.IsNullOrEmpty(mAttachFile))
          database = Catalog.AttachFile(mAttachFile, database);
        if (string.IsNullOrEmpty(database))
          database = "master";
        var name = Catalog.NameOf(database);
        if (name == null)
          throw new SqlError(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
        mSql.Use(name);
        mLoginDatabase = name;
      }
      catch (SqlError e)
      {
        LoginFailed(w, e);
        return;
      }
      w.EnvChange(1, mLoginDatabase, "master");
      // The packet size is always reported as 4096, ignoring the size the client asked for in
      // LOGIN7. SQL Server agrees on the requested size within its limits.
      w.EnvChange(4, "4096", "4096");
      w.EnvChange(7, TokenWriter.Collation, new byte[0]);
      w.LoginAck();
      w.Final(false);
    }

    static int SkipHeaders(byte[] p)
    {
      return (int)BitConverter.ToUInt32(p, 0);
    }

    void Batch(byte[] p, TokenWriter w)
    {
      int start = SkipHeaders(p);
      mSql.Execute(Encoding.Unicode.GetString(p, start, p.Length - start), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), w);
    }

    void Rpc(byte[] p, TokenWriter w)
    {
      var r = new BinaryReader(new MemoryStream(p), Encoding.Unicode);
      r.BaseStream.Position = SkipHeaders(p);
      int nameLength = r.ReadUInt16();
      string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
      r.ReadUInt16();
      var values = new List<KeyValuePair<string, object>>();
      while (r.BaseStream.Position < p.Length)
      {
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        r.ReadByte();
        values.Add(new KeyValuePair<string, object>(name, RpcValue(r)));
      }
      w.InProc = true;
      // Only sp_executesql is run in this stub, called by a name ending in sp_executesql or by
      // procedure id 10. SQL Server runs any stored procedure, but here every other call gets
      // error 2812.
      if (!procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count < 1)
      {
        w.Error(new SqlError(2812, 16, string.Format("Could not find stored procedure '{0}'.", procedure)));
        w.Final(true);
        return;
      }
      var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      // The parameter definition string at index 1 is not read, so values are bound by name
      // exactly as sent. SQL Server declares the parameters and their types from that string.
      for (int i = 2; i < values.Count; i++)
        parameters[values[i].Key.StartsWith("@") ? values[i].Key : "@" + values[i].Key] = values[i].Value;
      mSql.Execute((string)values[0].Value, parameters, w);
    }

    /// <summary>
    /// Reads a parameter's TYPE_INFO and value, as the client sends them.
    /// </summary>
    static object RpcValue(BinaryReader r)
    {
      byte type = r.ReadByte();
      switch (type)
      {
        case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
          {
            r.ReadByte();
            int length = r.ReadByte();
            if (length == 0)
              return DBNull.Value;
            switch (type)
            {
              case 0x68: return r.ReadByte() != 0;
              case 0x24: return new Guid(r.ReadBytes(16));
              case 0x6F: return DateTimeValue(r, length);
              case 0x6D: return length == 4 ? r.ReadSingle() : r.ReadDouble();
              case 0x6E: return length == 4 ? r.ReadInt32() / 10000m : ((long)r.ReadInt32() << 32 | r.ReadUInt32()) / 10000m;
              default: return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? (object)r.ReadInt32() : r.ReadInt64();
            }
          }
        case 0x6A: case 0x6C:
          {
            r.ReadByte();
            r.ReadByte();
            byte scale = r.ReadByte();
            int length = r.ReadByte();
            if (length == 0)
              return DBNull.Value;
            bool positive = r.ReadByte() == 1;
            var raw = new byte[length];
            Buffer.BlockCopy(r.ReadBytes(length - 1), 0, raw, 0, length - 1);
            var value = (decimal)new BigInteger(raw) / (decimal)Math.Pow(10, scale);
            return positive ? value : -value;
          }
        case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
          {
            int max = r.ReadUInt16();
            bool text = type != 0xA5 && type != 0xAD;
            if (text)
              r.ReadBytes(5);
            byte[] bytes;
            if (max == 0xFFFF)
            {
              if (r.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
              var all = new MemoryStream();
              for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                all.Write(r.ReadBytes(chunk), 0, chunk);
              bytes = all.ToArray();
            }
            else
            {
              int length = r.ReadUInt16();
              if (length == 0xFFFF)
                return DBNull.Value;
              bytes = r.ReadBytes(length);
            }
            if (!text)
              return bytes;
            return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
          }
        case 0x63: case 0x23: case 0x22:
          {
            r.ReadInt32();
            if (type != 0x22)
              r.ReadBytes(5);
            int length = r.ReadInt32();
            if (length < 0)
              return DBNull.Value;
            var bytes = r.ReadBytes(length);
            return type == 0x22 ? (object)bytes : type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
          }
        default:
          throw new SqlError(8016, 16, string.Format("The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Type 0x{0:X2} is not served.", type));
      }
    }

    static DateTime DateTimeValue(BinaryReader r, int length)
    {
      if (length == 4)
        return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
      var days = r.ReadInt32();
      var ticks = r.ReadUInt32();
      return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * 10000000m / 300m));
    }

    void TransactionManager(byte[] p, TokenWriter w)
    {
      int at = SkipHeaders(p);
      int request = BitConverter.ToUInt16(p, at);
      var descriptor = BitConverter.GetBytes(mSql.TransactionId);
      // Only begin, commit and rollback are handled here. Any other transaction manager request
      // gets just the final DONE with no error, whereas SQL Server also serves further requests
      // such as save points.
      switch (request)
      {
        case 5:
          mSql.Begin();
          w.EnvChange(8, BitConverter.GetBytes(mSql.TransactionId), new byte[0]);
          break;
        case 7:
          mSql.Commit();
          w.EnvChange(9, new byte[0], descriptor);
          break;
        case 8:
          mSql.Rollback();
          w.EnvChange(10, new byte[0], descriptor);
          break;
      }
      w.Final(false);
    }
  }

  /// <summary>
  /// The server's side of NTLM inside SPNEGO: finds the client's messages and makes the challenge.
  /// </summary>
  static class Ntlm
  {
    static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");

    public static int? Find(byte[] p, int start, int length)
    {
      for (int i = start; i + Signature.Length <= start + length; i++)
      {
        int j = 0;
        while (j < Signature.Length && p[i + j] == Signature[j])
          j++;
        if (j == Signature.Length)
          return i;
      }
      return null;
    }

    /// <summary>
    /// A CHALLENGE message in a DER NegTokenResp (accept-incomplete, mechanism NTLM).
    /// </summary>
    public static byte[] Challenge(uint clientFlags)
    {
      var domain = Encoding.Unicode.GetBytes("SQLKIT");
      var computer = Encoding.Unicode.GetBytes(Environment.MachineName.ToUpperInvariant());
      var info = new MemoryStream();
      var iw = new BinaryWriter(info);
      iw.Write((ushort)2); iw.Write((ushort)domain.Length); iw.Write(domain);
      iw.Write((ushort)1); iw.Write((ushort)computer.Length); iw.Write(computer);
      iw.Write(0);
      var m = new MemoryStream();
      var mw = new BinaryWriter(m);
      mw.Write(Signature);
      mw.Write(2);
      mw.Write((ushort)domain.Length); mw.Write((ushort)domain.Length); mw.Write(56);
      mw.Write((clientFlags & ~0x2u) | 0x10000u | 0x800000u);
      var challenge = new byte[8];
      new Random().NextBytes(challenge);
      mw.Write(challenge);
      mw.Write(0L);
      mw.Write((ushort)info.Length); mw.Write((ushort)info.Length); mw.Write(56 + domain.Length);
      mw.Write(new byte[] { 6, 1, 0xB1, 0x1D, 0, 0, 0, 0x0F });
      mw.Write(domain);
      mw.Write(info.ToArray());
      var ntlm = m.ToArray();
      var fields = Concat(
        Der(0xA0, new byte[] { 0x0A, 1, 1 }),
        Der(0xA1, Der(0x06, new byte[] { 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A })),
        Der(0xA2, Der(0x04, ntlm)));
      return Der(0xA1, Der(0x30, fields));
    }

    static byte[] Der(byte tag, byte[] content)
    {
      int n = content.Length;
      byte[] length = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
      return Concat(new[] { tag }, length, content);
    }

    static byte[] Concat(params byte[][] parts)
    {
      var all = new MemoryStream();
      foreach (var part in parts)
        all.Write(part, 0, part.Length);
      return all.ToArray();
    }
  }
}
