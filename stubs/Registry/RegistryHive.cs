// Stand-in for the Registry package (an offline registry hive parser), which no package registry
// serves here. It parses regf files for real: the base block, the hive bins and their nk, vk,
// subkey list (lf, lh, li, ri), value list and db cells. Deleted cells are never recovered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Registry.Abstractions;
using Registry.Cells;
using Registry.Cells.Interfaces;
using Registry.Other;

namespace Registry
{
    public class RegistryHive
    {
        private const int BaseBlockSize = 4096;
        private const int BigDataSegmentSize = 16344;

        private RegistryKey _root;

        public RegistryHive(string hivePath)
        {
            if (!File.Exists(hivePath))
            {
                throw new FileNotFoundException("Hive file not found", hivePath);
            }

            FileBytes = File.ReadAllBytes(hivePath);
            if (FileBytes.Length < BaseBlockSize || Encoding.ASCII.GetString(FileBytes, 0, 4) != "regf")
            {
                throw new InvalidDataException($"{hivePath} is not a registry hive (no regf signature)");
            }

            Header = new RegistryHeader(FileBytes);
            HiveType = GetHiveType(Header.FileName);
        }

        /// <summary>
        /// Nothing in this stub reads this flag. In the Registry package, setting it before
        /// ParseHive also brings back deleted keys and values.
        /// </summary>
        public bool RecoverDeleted { get; set; }
        public bool FlushRecordListsAfterParse { get; set; } = true;
        public byte[] FileBytes { get; }
        public RegistryHeader Header { get; }
        public HiveTypeEnum HiveType { get; }

        /// <summary>
        /// Every nk and vk cell in use, by its offset from the first hive bin.
        /// </summary>
        public Dictionary<long, ICellTemplate> CellRecords { get; } = new();

        public bool ParseHive()
        {
            CellRecords.Clear();
            var binOffset = BaseBlockSize;
            while (binOffset + 32 <= FileBytes.Length && Encoding.ASCII.GetString(FileBytes, binOffset, 4) == "hbin")
            {
                var binEnd = binOffset + BitConverter.ToInt32(FileBytes, binOffset + 8);
                var cellOffset = binOffset + 32;
                while (cellOffset + 4 <= binEnd)
                {
                    var size = BitConverter.ToInt32(FileBytes, cellOffset);
                    if (size == 0)
                    {
                        throw new InvalidDataException($"Cell at offset {cellOffset} has size 0");
                    }

                    if (size < 0)
                    {
                        var relativeOffset = cellOffset - BaseBlockSize;
                        // Only nk and vk cells are kept. The Registry package also keeps sk
                        // security cells in CellRecords.
                        switch (Encoding.ASCII.GetString(FileBytes, cellOffset + 4, 2))
                        {
                            case "nk":
                                CellRecords[relativeOffset] = new NkCellRecord();
                                break;
                            case "vk":
                                CellRecords[relativeOffset] = new VkCellRecord((VkCellRecord.DataTypeEnum)U32(cellOffset + 16));
                                break;
                        }
                    }

                    cellOffset += Math.Abs(size);
                }

                binOffset = binEnd;
            }

            _root = ReadKey(Header.RootCellOffset, null);

            if (FlushRecordListsAfterParse)
            {
                CellRecords.Clear();
            }

            return true;
        }

        /// <summary>
        /// Finds a key by its path below the root key, ignoring case; null when it is absent.
        /// </summary>
        public RegistryKey GetKey(string keyPath)
        {
            var key = _root;
            foreach (var name in keyPath.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                key = key?.SubKeys.FirstOrDefault(x => string.Equals(x.KeyName, name, StringComparison.OrdinalIgnoreCase));
            }

            return key;
        }

        /// <summary>
        /// Reads bytes at an offset from the start of the file.
        /// </summary>
        public byte[] ReadBytesFromHive(long offset, int length)
        {
            return FileBytes.AsSpan((int)offset, length).ToArray();
        }

        private RegistryKey ReadKey(uint cellOffset, RegistryKey parent)
        {
            var nk = CellData(cellOffset);
            var asciiName = (U16(nk + 2) & 0x20) != 0;
            var key = new RegistryKey(ReadName(nk + 76, U16(nk + 72), asciiName), parent);

            var valueCount = U32(nk + 36);
            if (valueCount > 0)
            {
                var valueList = CellData(U32(nk + 40));
                for (var i = 0; i < valueCount; i++)
                {
                    key.Values.Add(ReadValue(U32(valueList + i * 4)));
                }
            }

            if (U32(nk + 20) > 0)
            {
                foreach (var subKeyOffset in SubKeyOffsets(U32(nk + 28)))
                {
                    key.SubKeys.Add(ReadKey(subKeyOffset, key));
                }
            }

            return key;
        }

        private IEnumerable<uint> SubKeyOffsets(uint listOffset)
        {
            var list = CellData(listOffset);
            var signature = Encoding.ASCII.GetString(FileBytes, list, 2);
            var count = U16(list + 2);
            for (var i = 0; i < count; i++)
            {
                switch (signature)
                {
                    case "lf":
                    case "lh":
                        yield return U32(list + 4 + i * 8);
                        break;
                    case "li":
                        yield return U32(list + 4 + i * 4);
                        break;
                    case "ri":
                        foreach (var offset in SubKeyOffsets(U32(list + 4 + i * 4)))
                        {
                            yield return offset;
                        }

                        break;
                    default:
                        throw new InvalidDataException($"Unknown subkey list signature {signature} at {listOffset}");
                }
            }
        }

        private KeyValue ReadValue(uint cellOffset)
        {
            var vk = CellData(cellOffset);
            var record = (VkCellRecord)CellRecords[cellOffset];
            var asciiName = (U16(vk + 16) & 1) != 0;
            var nameLength = U16(vk + 2);
            var name = nameLength == 0 ? "(default)" : ReadName(vk + 20, nameLength, asciiName);
            var dataSize = U32(vk + 4);

            byte[] data;
            if ((dataSize & 0x80000000) != 0)
            {
                // Up to 4 bytes are held in the data offset field itself.
                data = FileBytes.AsSpan(vk + 8, (int)(dataSize & 0x7FFFFFFF)).ToArray();
            }
            else if (dataSize > BigDataSegmentSize && Encoding.ASCII.GetString(FileBytes, CellData(U32(vk + 8)), 2) == "db")
            {
                data = ReadBigData(CellData(U32(vk + 8)), (int)dataSize);
            }
            else
            {
                data = dataSize == 0 ? Array.Empty<byte>() : FileBytes.AsSpan(CellData(U32(vk + 8)), (int)dataSize).ToArray();
            }

            return new KeyValue(name, data, record);
        }

        private byte[] ReadBigData(int db, int dataSize)
        {
            var data = new byte[dataSize];
            var segmentList = CellData(U32(db + 4));
            var copied = 0;
            for (var i = 0; i < U16(db + 2) && copied < dataSize; i++)
            {
                var length = Math.Min(BigDataSegmentSize, dataSize - copied);
                Array.Copy(FileBytes, CellData(U32(segmentList + i * 4)), data, copied, length);
                copied += length;
            }

            return data;
        }

        private string ReadName(int position, int length, bool ascii)
        {
            return ascii
                ? Encoding.Latin1.GetString(FileBytes, position, length)
                : Encoding.Unicode.GetString(FileBytes, position, length);
        }

        /// <summary>
        /// The file position of a cell's data, after its size field.
        /// </summary>
        private int CellData(uint cellOffset)
        {
            return BaseBlockSize + (int)cellOffset + 4;
        }

        private ushort U16(int position) => BitConverter.ToUInt16(FileBytes, position);

        private uint U32(int position) => BitConverter.ToUInt32(FileBytes, position);

        private static HiveTypeEnum GetHiveType(string fileName)
        {
            return fileName.Split('\\').Last().ToUpperInvariant() switch
            {
                "COMPONENTS" => HiveTypeEnum.Components,
                "SYSTEM" => HiveTypeEnum.System,
                "SOFTWARE" => HiveTypeEnum.Software,
                "SAM" => HiveTypeEnum.Sam,
                "SECURITY" => HiveTypeEnum.Security,
                "NTUSER.DAT" => HiveTypeEnum.NtUser,
                "USRCLASS.DAT" => HiveTypeEnum.UsrClass,
                "DRIVERS" => HiveTypeEnum.Drivers,
                _ => HiveTypeEnum.Other
            };
        }
    }

    /// <summary>
    /// The fields of the 4096-byte base block.
    /// </summary>
    public class RegistryHeader
    {
        internal RegistryHeader(byte[] baseBlock)
        {
            PrimarySequenceNumber = BitConverter.ToUInt32(baseBlock, 4);
            SecondarySequenceNumber = BitConverter.ToUInt32(baseBlock, 8);
            RootCellOffset = BitConverter.ToUInt32(baseBlock, 36);
            var fileName = Encoding.Unicode.GetString(baseBlock, 48, 64);
            FileName = fileName.Split('\0')[0];
            CheckSum = BitConverter.ToUInt32(baseBlock, 508);
            for (var offset = 0; offset < 508; offset += 4)
            {
                CalculatedChecksum ^= BitConverter.ToUInt32(baseBlock, offset);
            }
        }

        public uint PrimarySequenceNumber { get; }
        public uint SecondarySequenceNumber { get; }
        public uint RootCellOffset { get; }
        public string FileName { get; }
        public uint CheckSum { get; }

        /// <summary>
        /// XOR of the 127 dwords before the checksum field.
        /// </summary>
        public uint CalculatedChecksum { get; }

        public bool ValidateCheckSum()
        {
            return CheckSum == CalculatedChecksum;
        }
    }
}
