// Stand-in for the Registry package's keys, values, cell records and hive types (see RegistryHive.cs).
using System;
using System.Collections.Generic;
using System.Text;
using Registry.Cells;
using Registry.Cells.Interfaces;

namespace Registry.Abstractions
{
    public class RegistryKey
    {
        public RegistryKey(string keyName, RegistryKey parent)
        {
            KeyName = keyName;
            Parent = parent;
            KeyPath = parent == null ? keyName : parent.KeyPath + "\\" + keyName;
        }

        public string KeyName { get; }

        /// <summary>
        /// The root key's name first, then each name below it, joined by backslashes.
        /// </summary>
        public string KeyPath { get; }

        public RegistryKey Parent { get; }
        public List<RegistryKey> SubKeys { get; } = new();
        public List<KeyValue> Values { get; } = new();
    }

    public class KeyValue
    {
        public KeyValue(string valueName, byte[] valueDataRaw, VkCellRecord vkRecord)
        {
            ValueName = valueName;
            ValueDataRaw = valueDataRaw;
            VkRecord = vkRecord;
            ValueData = DataToText(valueDataRaw, vkRecord.DataType);
        }

        public string ValueName { get; }
        public string ValueType => VkRecord.DataType.ToString();

        /// <summary>
        /// Strings up to their first NUL, numbers in decimal, anything else as hex bytes joined by '-'.
        /// </summary>
        public string ValueData { get; }

        public byte[] ValueDataRaw { get; }
        public VkCellRecord VkRecord { get; }

        private static string DataToText(byte[] data, VkCellRecord.DataTypeEnum type)
        {
            switch (type)
            {
                case VkCellRecord.DataTypeEnum.RegSz:
                case VkCellRecord.DataTypeEnum.RegExpandSz:
                case VkCellRecord.DataTypeEnum.RegMultiSz:
                case VkCellRecord.DataTypeEnum.RegLink:
                    return Encoding.Unicode.GetString(data).Split('\0')[0];
                case VkCellRecord.DataTypeEnum.RegDword when data.Length >= 4:
                    return BitConverter.ToUInt32(data).ToString();
                case VkCellRecord.DataTypeEnum.RegDwordBigEndian when data.Length >= 4:
                    return ((uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3])).ToString();
                case VkCellRecord.DataTypeEnum.RegQword when data.Length >= 8:
                    return BitConverter.ToUInt64(data).ToString();
                default:
                    return BitConverter.ToString(data);
            }
        }
    }
}

namespace Registry.Cells.Interfaces
{
    public interface ICellTemplate
    {
    }
}

namespace Registry.Cells
{
    /// <summary>
    /// This class is empty in the stub. The Registry package's nk record exposes the key cell's
    /// fields, such as its name and last write time.
    /// </summary>
    public class NkCellRecord : ICellTemplate
    {
    }

    /// <summary>
    /// This class keeps only the data type. The package's vk record also exposes the value name,
    /// the data length and the data.
    /// </summary>
    public class VkCellRecord : ICellTemplate
    {
        public enum DataTypeEnum
        {
            RegNone = 0,
            RegSz = 1,
            RegExpandSz = 2,
            RegBinary = 3,
            RegDword = 4,
            RegDwordBigEndian = 5,
            RegLink = 6,
            RegMultiSz = 7,
            RegResourceList = 8,
            RegFullResourceDescription = 9,
            RegResourceRequirementsList = 10,
            RegQword = 11
        }

        public VkCellRecord(DataTypeEnum dataType)
        {
            DataType = dataType;
        }

        public DataTypeEnum DataType { get; }
    }
}

namespace Registry.Other
{
    public enum HiveTypeEnum
    {
        Other,
        Components,
        System,
        Software,
        Sam,
        Security,
        NtUser,
        UsrClass,
        Drivers
    }
}
