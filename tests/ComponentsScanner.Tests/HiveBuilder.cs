/*
 * Builds registry hive files in memory for the tests, and prepares the test process's environment
 * before any test runs. A test grows a tree of Key objects through Sub and the value methods.
 * Write then lays the tree out depth first through WriteKey, WriteValue and Cell into one shared
 * cell buffer, pads it with a free cell, and fills the base block header and checksum. A module
 * initializer points HOME, TMPDIR, windir and the database URL into a per-process folder. Test
 * parallelization is off because tests change process-wide environment variables such as windir.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComponentsScanner.Tests;

/// <summary>
/// Writes regf hive files: a base block, then one hive bin holding the keys and values, padded
/// with a free cell up to MinimumSize.
/// </summary>
public class HiveBuilder
{
    /// <summary>
    /// Name given to the root key of every hive this builder writes.
    /// </summary>
    public const string Root = "CMI-CreateHive{6A1C4018-979D-4291-A7DC-7AED1C75B67C}";
    /// <summary>
    /// Identity text with {0} replaced by a component name. It is stored as the appid of
    /// deployments and the identity of components.
    /// </summary>
    public const string Identity = "Microsoft-Windows-{0}, Culture=neutral, Version=10.0.19041.1, PublicKeyToken=31bf3856ad364e35, ProcessorArchitecture=amd64";
    /// <summary>
    /// Package name with {0} replaced by the index of the name in Components. It forms the i! and
    /// p! value names.
    /// </summary>
    public const string Package = "package_for_kb5005565~31bf3856ad364e35~amd64~~10.0.1.{0}";
    /// <summary>
    /// Names used when Components is called with no arguments.
    /// </summary>
    public static readonly string[] Names = { "foo", "bar" };

    /// <summary>
    /// Written at header offsets 4 and 8. They are equal by default; RepairTests sets them to 5 and
    /// 3 to get a hive with mismatched sequence numbers.
    /// </summary>
    public uint PrimarySequenceNumber = 1;
    public uint SecondarySequenceNumber = 1;
    /// <summary>
    /// Written into the header name field at offset 48.
    /// LoadRefusesMissingPathsAndNonHivesAndReadsTheHiveType changes it to a SYSTEM path and
    /// expects the System hive type.
    /// </summary>
    public string FileName = @"\??\C:\Windows\System32\config\COMPONENTS";
    /// <summary>
    /// Write subtracts the 4096-byte base block from this, so by default the bin is 6 MiB and the
    /// file is 6 MiB + 4096. Setting it to 0 makes the file only as large as its cells need.
    /// </summary>
    public int MinimumSize = 6 * 1024 * 1024 + 4096;
    /// <summary>
    /// The tree that Write serializes; the reference is fixed but the keys under it can be changed
    /// freely.
    /// </summary>
    public readonly Key RootKey = new(Root);

    /// <summary>
    /// Bytes that follow the 32-byte hive bin header. Offsets returned by Cell count from the bin
    /// start, so they include those 32 bytes.
    /// </summary>
    private readonly List<byte> _cells = new();

    /// <summary>
    /// The test folder: HOME (so the Desktop and the storage folder), TMPDIR and windir point into it.
    /// </summary>
    public static readonly string TestFolder = Path.Combine(Path.GetTempPath(), "ComponentsScannerTests-" + Environment.ProcessId);

    /// <summary>
    /// Runs once when the test assembly loads, so every variable is set before program code first
    /// reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void SetUpEnvironment()
    {
        Environment.SetEnvironmentVariable("HOME", TestFolder);
        // Cleared so the per-user data folder falls back under HOME/.local/share, which
        // SecondReportArchivesTheFirst reads and the next lines create.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("TMPDIR", TestFolder);
        Environment.SetEnvironmentVariable("windir", Path.Combine(TestFolder, "Windows"));
        // Reading ComponentsDb.Port here runs its static initializer, so the URL and the fixture's
        // server use the same free port.
        Environment.SetEnvironmentVariable("COMPONENTSDB_URL", $"http://127.0.0.1:{ComponentsDb.Port}/api");
        Directory.CreateDirectory(Path.Combine(TestFolder, "Desktop"));
        Directory.CreateDirectory(Path.Combine(TestFolder, ".local", "share"));
        // On Linux this makes one folder named "Windows\winsxs" inside TestFolder, not a winsxs
        // folder inside Windows.
        Directory.CreateDirectory(Path.Combine(TestFolder, "Windows") + @"\winsxs");
        // Removes the whole folder, with everything the tests wrote, when the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(TestFolder, true);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the ASCII name, always 64 characters. Because it is a real hash,
    /// Thumbprint("changed") is also the SHA-256 of a file whose text is "changed".
    /// </summary>
    public static string Thumbprint(string name) => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(name)));
    public static string Deployment(string name) => $"microsoft-windows-{name}_31bf3856ad364e35_10.0.19041.1_0123456789abcdef";
    public static string Component(string name) => $"amd64_microsoft-windows-{name}_31bf3856ad364e35_10.0.19041.1_none_0123456789abcdef";
    public static string Family(string name) => $"amd64_microsoft-windows-{name}_31bf3856ad364e35_none_0123456789abcdef";

    /// <summary>
    /// A well-formed COMPONENTS hive with an entry for each of Names in every area the scan checks.
    /// </summary>
    public static HiveBuilder Components(params string[] names)
    {
        // An empty argument list falls back to the two default names.
        names = names.Length == 0 ? Names : names;
        var builder = new HiveBuilder();
        var root = builder.RootKey;
        // TestOfflineScan expects the report to show "Servicing Stack Version: 10.0.19041.1220"
        // from this value's name.
        root.Sub("ServicingStackVersions").String("10.0.19041.1220", "2023/5/1:10:20:30 10.0.19041.1220");
        // Empty keys; MissingOrEmptyCriticalKeysAreCriticalErrors removes ccpinterface to get a
        // critical error.
        root.Sub("Installers");
        root.Sub("ccpinterface");
        for (var i = 0; i < names.Length; i++)
        {
            var name = names[i];
            var package = string.Format(Package, i);
            // Eight zero bytes followed by the ASCII package text with a capital P and ".Update".
            // The same array is given to both the i! and the p! value.
            var packageData = Concat(new byte[8], $"Package_for_KB5005565~31bf3856ad364e35~amd64~~10.0.1.{i}.Update");
            // The catalog key is named by the thumbprint; its c! value links back to the
            // deployment below.
            root.Sub(@"CanonicalData\Catalogs\" + Thumbprint(name)).Binary("c!" + Deployment(name), new byte[] { 1 });
            // The deployment's CatalogThumbprint points at the catalog key above. Values[0] here
            // is appid, which tests replace by index.
            root.Sub(@"CanonicalData\Deployments\" + Deployment(name))
                .Binary("appid", Encoding.ASCII.GetBytes(string.Format(Identity, name)))
                .String("CatalogThumbprint", Thumbprint(name))
                .Binary("i!CBS_" + package, packageData)
                .Binary("p!CBS_" + package, packageData);
            // Values[0] is identity, which tests replace by index. There is one f! mark, so a
            // WinSxS folder with two files gives a count mismatch.
            root.Sub(@"DerivedData\Components\" + Component(name))
                .Binary("identity", Encoding.ASCII.GetBytes(string.Format(Identity, name)))
                .Binary("S256H", new byte[32])
                .Dword("CF", 0)
                .Binary("c!" + Deployment(name), new byte[] { 1 })
                .Binary($"f!{name}.dll", Encoding.Unicode.GetBytes($"{name}.dll"));
            // Family key below the versioned index for 10.0.19041.1.
            var family = root.Sub(@"DerivedData\VersionedIndex\10.0.19041.1\ComponentFamilies\" + Family(name));
            // The version subkey holds a default dword and the thumbprint as UTF-16 text.
            family.Sub("v!10.0.19041.1").Dword("(default)", 1).Binary("CT", Encoding.Unicode.GetBytes(Thumbprint(name)));
            // The second value's name is the Base64 of 32 zero bytes, a 44-character name, holding
            // the version as UTF-16.
            family.Sub($"f256!{name}.dll").Binary("(default)", Encoding.ASCII.GetBytes($"{name}.dll"))
                .Binary(Convert.ToBase64String(new byte[32]), Encoding.Unicode.GetBytes("10.0.19041.1"));
        }

        return builder;
    }

    private static byte[] Concat(byte[] prefix, string text) => prefix.Concat(Encoding.ASCII.GetBytes(text)).ToArray();

    /// <summary>
    /// Serializes RootKey into TestFolder/fileName and returns the path. It can be called again
    /// after changing the tree.
    /// </summary>
    public string Write(string fileName)
    {
        var path = Path.Combine(TestFolder, fileName);
        // Each Write lays out the cells afresh; without this a second Write would append after the
        // first one's cells and shift every offset.
        _cells.Clear();
        // The root's nk cell is written after all its descendants, and its offset is the one the
        // header needs.
        var rootOffset = WriteKey(RootKey);
        // Rounds the larger of the bin header plus cells and MinimumSize - 4096 up to a multiple
        // of 4096. With defaults and 10000 bytes of cells, max(10032, 6291456) gives 6291456. With
        // MinimumSize 0, max(10032, -4096) = 10032 rounds up to 12288.
        var binSize = (Math.Max(32 + _cells.Count, MinimumSize - 4096) + 4095) / 4096 * 4096;
        // The cells and the 32-byte header are multiples of 8 and binSize is a multiple of 4096,
        // so free is 0 or a multiple of 8.
        var free = binSize - 32 - _cells.Count;
        if (free > 0)
        {
            // A positive size marks the remainder as one free cell; its data is zeros.
            _cells.AddRange(BitConverter.GetBytes(free));
            _cells.AddRange(new byte[free - 4]);
        }

        // The file is a 4096-byte base block followed by the single bin; unset fields stay zero.
        var file = new byte[4096 + binSize];
        Encoding.ASCII.GetBytes("regf").CopyTo(file, 0);
        BitConverter.GetBytes(PrimarySequenceNumber).CopyTo(file, 4);
        BitConverter.GetBytes(SecondarySequenceNumber).CopyTo(file, 8);
        // Offsets 20 and 24 hold the format version 1.5, and 32 holds file format 1. Offset 28,
        // the file type, stays 0.
        BitConverter.GetBytes(1).CopyTo(file, 20);
        BitConverter.GetBytes(5).CopyTo(file, 24);
        BitConverter.GetBytes(1).CopyTo(file, 32);
        // Offset 36 holds the root key's cell offset, 40 the total bin size and 44 the clustering
        // factor.
        BitConverter.GetBytes(rootOffset).CopyTo(file, 36);
        BitConverter.GetBytes(binSize).CopyTo(file, 40);
        BitConverter.GetBytes(1).CopyTo(file, 44);
        // The 64-byte name field takes 32 UTF-16 characters; keeping the last 31 leaves a zero at
        // the end. The default path has 41 characters and becomes
        // "dows\System32\config\COMPONENTS".
        var name = FileName.Length > 31 ? FileName[^31..] : FileName;
        Encoding.Unicode.GetBytes(name).CopyTo(file, 48);
        // XOR of the 127 dwords at bytes 0 to 507, stored at 508.
        // SmallHiveAndWrongChecksumAreCriticalErrorsWithoutRepair flips a bit there.
        var checksum = 0u;
        for (var offset = 0; offset < 508; offset += 4)
        {
            checksum ^= BitConverter.ToUInt32(file, offset);
        }

        BitConverter.GetBytes(checksum).CopyTo(file, 508);
        // Bin header: signature, then its size at offset 8. The bin's own offset at 4 stays 0
        // because it is the first bin.
        Encoding.ASCII.GetBytes("hbin").CopyTo(file, 4096);
        BitConverter.GetBytes(binSize).CopyTo(file, 4096 + 8);
        _cells.CopyTo(file, 4096 + 32);
        File.WriteAllBytes(path, file);
        return path;
    }

    /// <summary>
    /// Writes children and values first so their offsets are known when the nk cell is built. It
    /// returns the nk cell's offset.
    /// </summary>
    private int WriteKey(Key key)
    {
        var subKeys = key.SubKeys.Select(WriteKey).ToList();
        var values = key.Values.Select(WriteValue).ToList();
        var nk = new byte[76 + key.Name.Length];
        Encoding.ASCII.GetBytes("nk").CopyTo(nk, 0);
        // Root keys get 0x24 (hive entry plus ASCII name) and others 0x20 (ASCII name only).
        BitConverter.GetBytes((ushort)(key == RootKey ? 0x24 : 0x20)).CopyTo(nk, 2);
        BitConverter.GetBytes(subKeys.Count).CopyTo(nk, 20);
        // The lf list holds "lf", a count, then each child's offset followed by four zero bytes
        // where a name hint goes. Offset 28 holds -1 when there are no children.
        BitConverter.GetBytes(subKeys.Count == 0 ? -1 : Cell(Encoding.ASCII.GetBytes("lf").Concat(BitConverter.GetBytes((ushort)subKeys.Count))
            .Concat(subKeys.SelectMany(x => BitConverter.GetBytes(x).Concat(new byte[4]))).ToArray())).CopyTo(nk, 28);
        BitConverter.GetBytes(values.Count).CopyTo(nk, 36);
        // The value list cell is just the value cells' offsets in order; offset 40 holds -1 when
        // the key has none.
        BitConverter.GetBytes(values.Count == 0 ? -1 : Cell(values.SelectMany(BitConverter.GetBytes).ToArray())).CopyTo(nk, 40);
        // The name length counts characters; names are stored as ASCII from offset 76.
        BitConverter.GetBytes((ushort)key.Name.Length).CopyTo(nk, 72);
        Encoding.ASCII.GetBytes(key.Name).CopyTo(nk, 76);
        return Cell(nk);
    }

    private int WriteValue((string Name, int Type, byte[] Data) value)
    {
        // "(default)" is written as an empty name, which is how the default value is stored.
        var name = value.Name == "(default)" ? "" : value.Name;
        var vk = new byte[20 + name.Length];
        Encoding.ASCII.GetBytes("vk").CopyTo(vk, 0);
        BitConverter.GetBytes((ushort)name.Length).CopyTo(vk, 2);
        // Data of up to 4 bytes goes in the offset field itself, with the top bit of the length
        // set. A dword gives length 0x80000004, and Binary {1} gives 0x80000001.
        if (value.Data.Length <= 4)
        {
            BitConverter.GetBytes(value.Data.Length | int.MinValue).CopyTo(vk, 4);
            value.Data.CopyTo(vk, 8);
        }
        else
        {
            // Larger data gets its own cell, and offset 8 holds that cell's offset.
            BitConverter.GetBytes(value.Data.Length).CopyTo(vk, 4);
            BitConverter.GetBytes(Cell(value.Data)).CopyTo(vk, 8);
        }

        BitConverter.GetBytes(value.Type).CopyTo(vk, 12);
        // Flag 1 marks the value name as stored in ASCII.
        BitConverter.GetBytes((ushort)1).CopyTo(vk, 16);
        Encoding.ASCII.GetBytes(name).CopyTo(vk, 20);
        return Cell(vk);
    }

    /// <summary>
    /// Appends a cell in use and returns its offset from the start of the hive bins.
    /// </summary>
    private int Cell(byte[] data)
    {
        // Counts from the start of the bin, so the 32-byte bin header is included.
        var offset = 32 + _cells.Count;
        // Rounds the 4-byte size field plus data up to 8. A 79-byte nk gives (4 + 79 + 7) / 8 * 8
        // = 88, with 5 bytes of padding.
        var size = (4 + data.Length + 7) / 8 * 8;
        // A negative size marks the cell as in use.
        _cells.AddRange(BitConverter.GetBytes(-size));
        _cells.AddRange(data);
        _cells.AddRange(new byte[size - 4 - data.Length]);
        return offset;
    }

    public class Key
    {
        public Key(string name) => Name = name;

        /// <summary>
        /// Settable so tests can rename a key after building it.
        /// </summary>
        public string Name { get; set; }
        public List<Key> SubKeys { get; } = new();
        public List<(string Name, int Type, byte[] Data)> Values { get; } = new();

        /// <summary>
        /// The key at a path below this one, made where it is missing.
        /// </summary>
        public Key Sub(string path)
        {
            // Splits on backslashes and reuses a child whose name matches exactly, so looking up a
            // path Components already made returns the existing key rather than a copy.
            var key = this;
            foreach (var name in path.Split('\\'))
            {
                var next = key.SubKeys.FirstOrDefault(x => x.Name == name);
                if (next == null)
                {
                    next = new Key(name);
                    key.SubKeys.Add(next);
                }

                key = next;
            }

            return key;
        }

        /// <summary>
        /// Type 1 (REG_SZ) data is UTF-16 with a terminating null; 3 is REG_BINARY and 4 is
        /// REG_DWORD.
        /// </summary>
        public Key String(string name, string data) => Value(name, 1, Encoding.Unicode.GetBytes(data + "\0"));
        public Key Binary(string name, byte[] data) => Value(name, 3, data);
        public Key Dword(string name, uint data) => Value(name, 4, BitConverter.GetBytes(data));

        /// <summary>
        /// Appends without checking for an existing name, so a key can hold two values with the
        /// same name, as EachRuleReportsItsFaultInItsSection does with CF.
        /// </summary>
        public Key Value(string name, int type, byte[] data)
        {
            Values.Add((name, type, data));
            return this;
        }
    }
}
