// Stand-in for Microsoft SQL Server, the database engine the agent reaches through Microsoft.Data.SqlClient.
// It speaks TDS 7.4 on 127.0.0.1 (pre-login without encryption, SQL login with its own user and password, SQL batches,
// RPC for sp_executesql and sp_databases) and executes only the statements the agent's code sends. Each database is
// one file, <data>/Data/<name>.mdf (a small header with status and LSN, then the content; a file without the header
// is all content); BACKUP writes a real backup file (header, checksum, content) that RESTORE reads back.
// Usage: WelviNiaSqlServerStandIn <port|0> <dataFolder> <user> <password>; it prints "Listening on 127.0.0.1,PORT".
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Each accepted connection runs on its own task, but every statement executes under the one lock
// held by Store. Statements of different sessions therefore run one after another, whereas SQL
// Server runs sessions concurrently.
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: WelviNiaSqlServerStandIn <port|0> <dataFolder> <user> <password>");
    return 2;
}
var store = new Store(Path.GetFullPath(args[1]));
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, store, args[2], args[3]).Run());
}

/// <summary>An error the server reports to the client as an ERROR token (class 16 unless given).</summary>
sealed class SqlErr(int number, string message, byte cls = 16) : Exception(message)
{
    public int Number { get; } = number;
    public byte Class { get; } = cls;
}

sealed class Db
{
    public string Name = "";
    public byte State; // 0 ONLINE, 1 RESTORING
    public long Lsn, Base; // Base: LSN of the last full backup that starts a chain; 0 when there is none
    public byte[] Content = [];
    public string Status => State == 0 ? "ONLINE" : "RESTORING";
    public int Pages => (Content.Length + 8191) / 8192;
}

record Bak(string Db, char Type, bool Copy, long Lsn, long Base, string Physical, byte[] Content);

/// <summary>The data folder: databases, backups and the instance's registry values.</summary>
sealed class Store
{
    public static readonly string[] SystemNames = ["master", "tempdb", "model", "msdb"];
    static readonly byte[] BakMagic = "WNBAK1"u8.ToArray(), DbMagic = "WNDB"u8.ToArray();
    readonly string root;
    public readonly object Lock = new();
    public string DataDir => Path.Combine(root, "Data");

    public Store(string root)
    {
        this.root = root;
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Path.Combine(root, "Backup"));
        foreach (var name in SystemNames.Where(n => Find(n) == null))
            Save(new Db { Name = name });
    }

    public string DbPath(string name) => Path.Combine(DataDir, name + ".mdf");

    public string Find(string name) => Directory.GetFiles(DataDir, "*.mdf").Select(Path.GetFileNameWithoutExtension)
        .FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<string> Names() => SystemNames.Concat(Directory.GetFiles(DataDir, "*.mdf")
        .Select(Path.GetFileNameWithoutExtension).Where(n => !SystemNames.Contains(n)).Order(StringComparer.OrdinalIgnoreCase));

    public Db Load(string name)
    {
        var found = Find(name);
        if (found == null)
            return null;
        var b = File.ReadAllBytes(DbPath(found));
        var d = new Db { Name = found, Content = b };
        if (b.Length >= 21 && b.AsSpan(0, 4).SequenceEqual(DbMagic))
            (d.State, d.Lsn, d.Base, d.Content) = (b[4], BitConverter.ToInt64(b, 5), BitConverter.ToInt64(b, 13), b[21..]);
        return d;
    }

    public Db Need(string name) => Load(name) ?? throw new SqlErr(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");

    public void Save(Db d)
    {
        using var w = new BinaryWriter(File.Create(DbPath(d.Name)));
        w.Write(DbMagic); w.Write(d.State); w.Write(d.Lsn); w.Write(d.Base); w.Write(d.Content);
    }

    public void WriteBak(string path, Db d, char type, bool copy)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write(BakMagic); w.Write(d.Name); w.Write(type); w.Write(copy); w.Write(d.Lsn); w.Write(d.Base);
        w.Write(DbPath(d.Name)); w.Write(d.Content.Length); w.Write(SHA256.HashData(d.Content)); w.Write(d.Content);
    }

    public Bak ReadBak(string path)
    {
        if (!File.Exists(path))
            throw new SqlErr(3201, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).");
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (!r.ReadBytes(BakMagic.Length).SequenceEqual(BakMagic))
                throw new InvalidDataException();
            var bak = new Bak(r.ReadString(), r.ReadChar(), r.ReadBoolean(), r.ReadInt64(), r.ReadInt64(), r.ReadString(), null);
            int length = r.ReadInt32();
            var hash = r.ReadBytes(32);
            var content = r.ReadBytes(length);
            if (content.Length != length || !hash.SequenceEqual(SHA256.HashData(content)) || r.BaseStream.Position != r.BaseStream.Length)
                throw new InvalidDataException();
            return bak with { Content = content };
        }
        catch (Exception e) when (e is not SqlErr)
        {
            throw new SqlErr(3241, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family.");
        }
    }

    /// <summary>Values xp_instance_regread finds under the instance's key; null when absent.</summary>
    public string Reg(string hive, string key, string value)
    {
        // Only these three values under HKEY_LOCAL_MACHINE are found, and all of them point into
        // the data folder. The key is matched as written, without the mapping to the instance's
        // own registry key that SQL Server applies.
        if (!string.Equals(hive, "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
            return null;
        return (key.TrimEnd('\\').ToLowerInvariant(), value.ToLowerInvariant()) switch
        {
            (@"software\microsoft\mssqlserver\mssqlserver", "backupdirectory") => Path.Combine(root, "Backup"),
            (@"software\microsoft\mssqlserver\mssqlserver", "defaultdata" or "defaultlog") => DataDir,
            (@"software\microsoft\mssqlserver\setup", "sqldataroot") => root,
            _ => null
        };
    }
}

/// <summary>TDS token writer (little-endian).</summary>
sealed class Tds
{
    public readonly MemoryStream M = new();
    public Tds U8(int v) { M.WriteByte((byte)v); return this; }
    public Tds U16(int v) => U8(v).U8(v >> 8);
    public Tds I32(int v) => U16(v).U16(v >> 16);
    public Tds I64(long v) => I32((int)v).I32((int)(v >> 32));
    public Tds Raw(byte[] b) { M.Write(b); return this; }
    public Tds BStr(string s) => U8(s.Length).Raw(Encoding.Unicode.GetBytes(s));
    public Tds UsStr(string s) => U16(s.Length).Raw(Encoding.Unicode.GetBytes(s));

    /// <summary>A token whose body is preceded by its USHORT length.</summary>
    public Tds Token(int type, Action<Tds> body)
    {
        var b = new Tds();
        body(b);
        return U8(type).U16((int)b.M.Length).Raw(b.M.ToArray());
    }

    /// <summary>
    /// The server name, state 1 and line number 1 are fixed in every message, while SQL Server
    /// reports its own name, state and line.
    /// </summary>
    public Tds Message(bool info, int number, string text, byte cls) => Token(info ? 0xAB : 0xAA, t =>
        t.I32(number).U8(1).U8(info ? 0 : cls).UsStr(text).BStr("WELVINIA-SQL").BStr("").I32(1));

    public Tds EnvChange(int type, string newValue, string oldValue) => Token(0xE3, t => t.U8(type).BStr(newValue).BStr(oldValue));

    public Tds Done(int token, int status, long? count) => U8(token).U16(status | (count.HasValue ? 0x10 : 0)).U16(count.HasValue ? 0xC1 : 0).I64(count ?? 0);
}

/// <summary>One client connection.</summary>
sealed class Session(TcpClient client, Store store, string user, string password)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    const string V = @"(@\w+|N?'(?:[^']|'')*')", N = @"(\[(?:[^\]]|\]\])+\]|@\w+|\w+)";
    readonly NetworkStream net = client.GetStream();
    string db = "master";
    byte packetId;
    Dictionary<string, object> prm = new(StringComparer.OrdinalIgnoreCase);
    Match m;
    Tds w;

    public void Run()
    {
        using (client)
            try
            {
                while (true)
                {
                    var (type, p) = Read();
                    switch (type)
                    {
                        case 0x12: Send(PreLogin()); break;
                        case 0x10: if (!Login(p)) return; break;
                        case 0x01: Batch(Encoding.Unicode.GetString(p, BitConverter.ToInt32(p, 0), p.Length - BitConverter.ToInt32(p, 0)), null); break;
                        case 0x03: Rpc(p); break;
                        case 0x06: Send(new Tds().Done(0xFD, 0x20, null)); break;
                        default: return;
                    }
                }
            }
            catch (Exception e)
            {
                if (e is not (IOException or EndOfStreamException or ObjectDisposedException))
                    Console.Error.WriteLine(e);
            }
    }

    (byte, byte[]) Read()
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        while (true)
        {
            net.ReadExactly(h);
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            net.ReadExactly(body);
            ms.Write(body);
            if ((h[1] & 1) != 0)
                return (h[0], ms.ToArray());
        }
    }

    /// <summary>Sends a server response in packets of at most 4096 bytes.</summary>
    void Send(Tds t)
    {
        var data = t.M.ToArray();
        int at = 0;
        do
        {
            int n = Math.Min(4088, data.Length - at);
            var packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(at + n == data.Length ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
            packet[5] = 0x33;
            packet[6] = ++packetId;
            Array.Copy(data, at, packet, 8, n);
            net.Write(packet);
            at += n;
        } while (at < data.Length);
    }

    /// <summary>VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT and MARS (off).</summary>
    static Tds PreLogin()
    {
        var t = new Tds();
        byte[][] options = [[15, 0, 0x07, 0xD0, 0, 0], [2], [0], [0]];
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            t.U8(i == 3 ? 4 : i).U8(offset >> 8).U8(offset).U8(0).U8(options[i].Length);
            offset += options[i].Length;
        }
        t.U8(0xFF);
        foreach (var o in options)
            t.Raw(o);
        return t;
    }

    bool Login(byte[] p)
    {
        string Field(int at, bool pwd = false)
        {
            var b = p.AsSpan(BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2).ToArray();
            if (pwd)
                for (int i = 0; i < b.Length; i++)
                {
                    int x = b[i] ^ 0xA5;
                    b[i] = (byte)((x << 4 | x >> 4) & 0xFF);
                }
            return Encoding.Unicode.GetString(b);
        }
        string login = Field(40), database = Field(68);
        var t = new Tds();
        try
        {
            // A login asking for integrated Windows security is refused as a failed login. Name
            // and password are compared case-sensitively with the single pair given on the command
            // line, whereas SQL Server also takes Windows logins.
            if ((p[25] & 0x80) != 0 || login != user || Field(44, true) != password)
                throw new SqlErr(18456, $"Login failed for user '{login}'.", 14);
            if (database.Length > 0)
                lock (store.Lock)
                    db = store.Load(database)?.Name ?? throw new SqlErr(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
        }
        catch (SqlErr e)
        {
            Send(t.Message(false, e.Number, e.Message, e.Class).Done(0xFD, 0x02, null));
            return false;
        }
        t.EnvChange(1, db, "master").Token(0xE3, b => b.U8(7).U8(5).Raw(Collation).U8(0));
        t.Token(0xAD, b => b.U8(1).Raw([0x74, 0, 0, 4]).BStr("SQL Server stand-in").Raw([15, 0, 0x07, 0xD0]));
        // The packet size is confirmed as 4096 whatever the client asked for in its login, while
        // SQL Server grants the requested size within its limits.
        Send(t.EnvChange(4, "4096", "4096").Done(0xFD, 0, null));
        return true;
    }

    void Rpc(byte[] p)
    {
        int i = BitConverter.ToInt32(p, 0);
        int U16() { i += 2; return BitConverter.ToUInt16(p, i - 2); }
        int I32() { i += 4; return BitConverter.ToInt32(p, i - 4); }
        string Text(int bytes, bool unicode) { i += bytes; return (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(p, i - bytes, bytes); }
        int nameLength = U16();
        string proc = nameLength == 0xFFFF ? (U16() == 10 ? "sp_executesql" : "?") : Text(nameLength * 2, true);
        i += 2;
        var values = new List<(string, object)>();
        while (i < p.Length)
        {
            string name = Text(p[i++] * 2, true);
            i++;
            byte type = p[i++];
            object value;
            switch (type)
            {
                // Only character, ntext and integer parameters are decoded, and any other type
                // ends the RPC with error 8016, whereas SQL Server accepts every TDS type.
                case 0xE7 or 0xEF or 0xA7 or 0xAF:
                    bool unicode = type is 0xE7 or 0xEF;
                    int max = U16();
                    i += 5;
                    if (max == 0xFFFF)
                    {
                        long total = BitConverter.ToInt64(p, i);
                        i += 8;
                        var sb = new StringBuilder();
                        for (int chunk; total != -1 && (chunk = I32()) != 0;)
                            sb.Append(Text(chunk, unicode));
                        value = total == -1 ? null : sb.ToString();
                    }
                    else
                    {
                        int length = U16();
                        value = length == 0xFFFF ? null : Text(length, unicode);
                    }
                    break;
                case 0x63:
                    i += 9;
                    int textLength = I32();
                    value = textLength == -1 ? null : Text(textLength, true);
                    break;
                case 0x26:
                    i++;
                    int size = p[i++];
                    value = size switch { 0 => null, 1 => p[i], 2 => BitConverter.ToInt16(p, i), 4 => BitConverter.ToInt32(p, i), _ => BitConverter.ToInt64(p, i) };
                    i += size;
                    break;
                default:
                    Send(new Tds().Message(false, 8016, $"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}.", 16).Done(0xFE, 0x02, null));
                    return;
            }
            values.Add((name, value));
        }
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && values.Count > 0)
            Batch((string)values[0].Item2, values.Skip(2).ToDictionary(v => v.Item1, v => v.Item2, StringComparer.OrdinalIgnoreCase));
        else
            Batch(proc.Equals("sp_databases", StringComparison.OrdinalIgnoreCase) ? "exec sp_databases" : "exec " + proc, new());
    }

    /// <summary>Runs the statements of a batch (parameters is null) or of an RPC, stopping at the first error.</summary>
    void Batch(string sql, Dictionary<string, object> parameters)
    {
        bool rpc = parameters != null;
        prm = parameters ?? new(StringComparer.OrdinalIgnoreCase);
        w = new Tds();
        // T-SQL needs no ";" between statements: a line that begins with a statement's first word begins a new one.
        sql = Regex.Replace(sql, @"\n(?=\s*(?:select|exec|backup|restore|create)\s)", ";", RegexOptions.IgnoreCase);
        var statements = Split(sql, ';').Where(s => s.Length > 0 && !s.StartsWith("--")).ToList();
        try
        {
            for (int k = 0; k < statements.Count; k++)
            {
                long? count;
                lock (store.Lock)
                    count = Execute(statements[k]);
                w.Done(rpc ? 0xFF : 0xFD, rpc || k < statements.Count - 1 ? 1 : 0, count);
            }
            if (rpc)
                w.U8(0x79).I32(0).Done(0xFE, 0, null);
            else if (statements.Count == 0)
                w.Done(0xFD, 0, null);
        }
        catch (SqlErr e)
        {
            w.Message(false, e.Number, e.Message, e.Class).Done(rpc ? 0xFE : 0xFD, 0x02, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            w.Message(false, 3201, e.Message, 16).Done(rpc ? 0xFE : 0xFD, 0x02, null);
        }
        Send(w);
    }

    /// <summary>Splits on the separator outside quotes and brackets; the parts are trimmed.</summary>
    static List<string> Split(string s, char separator)
    {
        var parts = new List<string>();
        char close = '\0';
        int start = 0;
        for (int i = 0; i <= s.Length; i++)
        {
            char c = i < s.Length ? s[i] : separator;
            if (close != '\0')
            {
                if (c == close && i + 1 < s.Length && s[i + 1] == close)
                    i++;
                else if (c == close)
                    close = '\0';
            }
            else if (c is '\'' or '[') close = c == '[' ? ']' : '\'';
            else if (c == separator)
            {
                parts.Add(s[start..i].Trim());
                start = i + 1;
            }
        }
        return parts;
    }

    bool Is(string statement, string pattern) =>
        (m = Regex.Match(statement, "^" + pattern.Replace("{V}", V).Replace("{N}", N) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success;

    /// <summary>The value of a parameter or literal, or the name in brackets or bare.</summary>
    object Value(int group)
    {
        string t = m.Groups[group].Value;
        if (t.StartsWith('@'))
            return prm.TryGetValue(t, out var v) ? v : throw new SqlErr(137, $"Must declare the scalar variable \"{t}\".", 15);
        if (t.StartsWith('['))
            return t[1..^1].Replace("]]", "]");
        if (t.StartsWith("N'", StringComparison.OrdinalIgnoreCase) || t.StartsWith('\''))
            return t[(t.IndexOf('\'') + 1)..^1].Replace("''", "'");
        return t;
    }

    string Str(int group) => Convert.ToString(Value(group));

    long Rows(string[] names, char[] types, IEnumerable<object[]> rows)
    {
        w.U8(0x81).U16(names.Length);
        for (int c = 0; c < names.Length; c++)
        {
            w.I32(0).U16(1);
            _ = types[c] switch { 'S' => w.U8(0xE7).U16(8000).Raw(Collation), 'I' => w.U8(0x26).U8(4), _ => w.U8(0x6A).U8(17).U8(25).U8(0) };
            w.BStr(names[c]);
        }
        long count = 0;
        foreach (var row in rows)
        {
            w.U8(0xD1);
            for (int c = 0; c < row.Length; c++)
                if (row[c] == null)
                    _ = types[c] == 'S' ? w.U16(0xFFFF) : w.U8(0);
                else if (types[c] == 'S')
                    w.U16(Encoding.Unicode.GetByteCount((string)row[c])).Raw(Encoding.Unicode.GetBytes((string)row[c]));
                else if (types[c] == 'I')
                    w.U8(4).I32((int)row[c]);
                else
                {
                    var bits = decimal.GetBits((decimal)row[c]);
                    w.U8(13).U8(bits[3] < 0 ? 0 : 1).I32(bits[0]).I32(bits[1]).I32(bits[2]);
                }
            count++;
        }
        return count;
    }

    long Row(string[] names, char[] types, params object[] values) => Rows(names, types, [values]);

    /// <summary>
    /// Only the Status property is answered and every other property gives null, while SQL Server's
    /// DATABASEPROPERTYEX knows many more.
    /// </summary>
    string Property(string database, string property) => store.Load(database) is { } d && property.Equals("Status", StringComparison.OrdinalIgnoreCase) ? d.Status : null;

    HashSet<string> Options(int group, params string[] allowed)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!m.Groups[group].Success)
            return set;
        foreach (var o in Split(m.Groups[group].Value, ','))
        {
            string word = Regex.Replace(o, @"\s*=\s*\d+$", "").Split(' ')[0];
            if (!allowed.Contains(word, StringComparer.OrdinalIgnoreCase))
                throw new SqlErr(50000, $"The SQL Server stand-in does not support the option '{o}'.");
            set.Add(o);
        }
        return set;
    }

    /// <summary>Executes one statement; gives the row count of a result set, or null.</summary>
    long? Execute(string s)
    {
        if (Is(s, @"select\s+name\s+from\s+sys\.databases"))
            return Rows(["name"], ['S'], store.Names().Select(n => new object[] { n }));
        if (Is(s, @"exec\s+sp_databases"))
            return Rows(["DATABASE_NAME", "DATABASE_SIZE", "REMARKS"], ['S', 'I', 'S'],
                store.Names().Select(n => new object[] { n, (int)(new FileInfo(store.DbPath(n)).Length / 1024), null }));
        if (Is(s, @"select\s+convert\(nvarchar\(128\),\s*serverproperty\({V}\)\)"))
            return Row([""], ['S'], Str(1).Equals("ProductVersion", StringComparison.OrdinalIgnoreCase) ? "15.0.2000.5" : null);
        if (Is(s, @"select\s+convert\(nvarchar\(128\),\s*databasepropertyex\({V},\s*{V}\)\)"))
            return Row([""], ['S'], Property(Str(1), Str(2)));
        if (Is(s, @"select\s+{V}\s+as\s+name,\s*databasepropertyex\({V},\s*{V}\)\s+as\s+status"))
            return Row(["name", "status"], ['S', 'S'], Value(1), Property(Str(2), Str(3)));
        if (Is(s, @"exec\s+master\.dbo\.xp_instance_regread\s+{V},\s*{V},\s*{V}"))
        {
            var data = store.Reg(Str(1), Str(2), Str(3));
            return Rows(["Value", "Data"], ['S', 'S'], data == null ? [] : [[Str(3), data]]);
        }
        if (Is(s, @"select\s+isnull\(last_log_backup_lsn,\s*0\)\s+from\s+sys\.database_recovery_status\s+where\s+database_id\s*=\s*db_id\({V}\)"))
            return Rows([""], ['N'], store.Load(Str(1)) is { } d ? [[(decimal)d.Lsn]] : []);
        if (Is(s, @"backup\s+(database|log)\s+{N}\s+to\s+disk\s*=\s*{V}(?:\s+with\s+(.+))?"))
            return Backup(m.Groups[1].Value.Equals("log", StringComparison.OrdinalIgnoreCase), store.Need(Str(2)), Str(3),
                Options(4, "DIFFERENTIAL", "COPY_ONLY", "INIT", "NOINIT", "FORMAT", "CHECKSUM", "STATS"));
        if (Is(s, @"restore\s+verifyonly\s+from\s+disk\s*=\s*{V}"))
        {
            store.ReadBak(Str(1));
            w.Message(true, 3262, "The backup set on file 1 is valid.", 0);
            return null;
        }
        if (Is(s, @"restore\s+filelistonly\s+from\s+disk\s*=\s*{V}"))
        {
            var bak = store.ReadBak(Str(1));
            // This gives one row of three columns describing the data file only, while SQL Server
            // also lists the log file and returns many more columns.
            return Row(["LogicalName", "PhysicalName", "Type"], ['S', 'S', 'S'], bak.Db, bak.Physical, "D");
        }
        if (Is(s, @"restore\s+(database|log)\s+{N}(?:\s+from\s+disk\s*=\s*{V})?(?:\s+with\s+(.+))?"))
            return Restore(m.Groups[1].Value.Equals("log", StringComparison.OrdinalIgnoreCase), Str(2),
                m.Groups[3].Success ? Str(3) : null, Options(4, "MOVE", "REPLACE", "NORECOVERY", "RECOVERY", "STATS"));
        if (Is(s, @"create\s+database\s+{N}"))
        {
            string name = Str(1);
            if (store.Find(name) != null)
                throw new SqlErr(1801, $"Database '{name}' already exists. Choose a different database name.");
            store.Save(new Db { Name = name });
            return null;
        }
        throw new SqlErr(50000, $"The SQL Server stand-in does not execute this statement: {s}");
    }

    long? Backup(bool log, Db d, string file, HashSet<string> options)
    {
        bool diff = options.Contains("DIFFERENTIAL"), copy = options.Contains("COPY_ONLY");
        if (d.Name == "tempdb")
            throw new SqlErr(3147, "Backup and restore operations are not allowed on database tempdb.");
        if (d.State != 0)
            throw new SqlErr(927, $"Database '{d.Name}' cannot be opened. It is in the middle of a restore.", 14);
        if (log && diff)
            throw new SqlErr(3032, "One or more of the options (differential) are not supported for this statement.");
        // No recovery model is kept, so BACKUP LOG succeeds on any database that has a full
        // backup. SQL Server refuses it under the simple recovery model.
        if ((log || diff) && d.Base == 0)
            throw log ? new SqlErr(4214, "BACKUP LOG cannot be performed because there is no current database backup.")
                : new SqlErr(3035, $"Cannot perform a differential backup for database \"{d.Name}\", because a current database backup does not exist.");
        if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(file))))
            throw new SqlErr(3201, $"Cannot open backup device '{file}'. Operating system error 3(The system cannot find the path specified.).");
        // A full or log backup that is not copy-only starts a new point of the log chain.
        if (!copy && !diff)
        {
            // The LSN here is a counter raised by one for each full or log backup that is not
            // copy-only, not a log position as in SQL Server.
            d.Lsn++;
            if (!log)
                d.Base = d.Lsn;
        }
        // The file is always overwritten and holds the whole content, even for a differential or
        // log backup. INIT, NOINIT, FORMAT, CHECKSUM and STATS change nothing here, whereas SQL
        // Server appends under NOINIT, its default, and writes only changed extents or log
        // records.
        store.WriteBak(file, d, log ? 'L' : diff ? 'I' : 'D', copy);
        store.Save(d);
        w.Message(true, 3014, $"BACKUP {(log ? "LOG" : diff ? "DATABASE WITH DIFFERENTIAL" : "DATABASE")} successfully processed {d.Pages} pages.", 0);
        return null;
    }

    long? Restore(bool log, string name, string file, HashSet<string> options)
    {
        bool recovery = !options.Contains("NORECOVERY");
        var d = store.Load(name);
        if (file == null)
        {
            d = d ?? throw new SqlErr(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            d.State = (byte)(recovery ? 0 : 1);
            store.Save(d);
            w.Message(true, 3014, "RESTORE DATABASE successfully processed 0 pages.", 0);
            return null;
        }
        var bak = store.ReadBak(file);
        if (log != (bak.Type == 'L'))
            throw new SqlErr(3135, $"The backup set in file '{file}' was created by BACKUP {(bak.Type == 'L' ? "LOG" : "DATABASE")} and cannot be used for this restore operation.");
        if (bak.Type == 'D')
        {
            if (d is { State: 0 } && !options.Contains("REPLACE"))
                throw d.Name.Equals(bak.Db, StringComparison.OrdinalIgnoreCase)
                    ? new SqlErr(3159, $"The tail of the log for the database \"{d.Name}\" has not been backed up. Use the WITH REPLACE clause of the RESTORE statement to just overwrite the contents of the log.")
                    : new SqlErr(3154, $"The backup set holds a backup of a database other than the existing '{d.Name}' database.");
            d ??= new Db { Name = name };
            foreach (var move in options.Select(o => Regex.Match(o, $@"^move\s+{V}\s+to\s+{V}$", RegexOptions.IgnoreCase)).Where(x => x.Success))
            {
                (m, var o) = (move, m);
                string logical = Str(1), physical = Str(2);
                m = o;
                if (!logical.Equals(bak.Db, StringComparison.OrdinalIgnoreCase))
                    throw new SqlErr(3234, $"Logical file '{logical}' is not part of database '{name}'. Use RESTORE FILELISTONLY to list the logical file names.");
                // MOVE is accepted only when it names the file this stub already uses for the
                // database, whereas SQL Server restores the file to the new location.
                if (Path.GetFullPath(physical) != store.DbPath(d.Name))
                    throw new SqlErr(5133, $"Directory lookup for the file \"{physical}\" failed: the SQL Server stand-in keeps database '{name}' at \"{store.DbPath(d.Name)}\".");
            }
            d.Base = bak.Base;
        }
        else if (d is not { State: 1 })
            throw new SqlErr(3117, "The log or differential backup cannot be restored because no files are ready to rollforward.");
        else if (bak.Type == 'I' && bak.Base != d.Base)
            throw new SqlErr(3136, "This differential backup cannot be restored because the database has not been restored to the correct earlier state.");
        (d.Content, d.Lsn, d.State) = (bak.Content, bak.Lsn, (byte)(recovery ? 0 : 1));
        // A log or differential restore replaces the whole content with the backup's copy, and a
        // log backup's LSN is not checked against the chain. SQL Server applies only the changes
        // and refuses log backups that are out of sequence.
        store.Save(d);
        w.Message(true, 3014, $"RESTORE {(log ? "LOG" : "DATABASE")} successfully processed {d.Pages} pages.", 0);
        return null;
    }
}
