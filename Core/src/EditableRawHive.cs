/*
 * Edits a hive byte array in place: the sequence-number properties and the checksum read and write
 * four-byte fields at fixed offsets in machine byte order. The checksum covers offsets 4 to 11, so
 * UpdateChecksum must run after either sequence number changes. GetUpdatedHive hands back the same
 * array.
 */
using System;
using NLog;

namespace Core
{
    internal class EditableRawHive
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly byte[] _rawBytes;

        public EditableRawHive(byte[] hiveBytes)
        {
            // Stores the caller's array itself, not a copy, so every setter also changes the array
            // the caller holds.
            _rawBytes = hiveBytes;
        }

        public uint PrimarySequenceNumber
        {
            get => BitConverter.ToUInt32(_rawBytes, 4);
            set =>
                Array.ConstrainedCopy(BitConverter.GetBytes(value), 0, _rawBytes, 4, 4);
        }

        public uint SecondarySequenceNumber
        {
            get => BitConverter.ToUInt32(_rawBytes, 8);
            set =>
                Array.ConstrainedCopy(BitConverter.GetBytes(value), 0, _rawBytes, 8, 4);
        }

        public int GetChecksum()
        {
            return BitConverter.ToInt32(_rawBytes, 508);
        }

        public void UpdateChecksum()
        {
            var start = 0;
            var calculatedChecksum = 0;

            // Start takes the values 0, 4, …, 504, which is 127 words covering bytes 0 to 507; the
            // checksum's own slot at 508 stays out of the XOR.
            while (start <= 507)
            {
                calculatedChecksum ^= BitConverter.ToInt32(_rawBytes, start);
                start += 4;
            }

            Logger.Debug("Updating header checksum to {c}", calculatedChecksum);

            Array.ConstrainedCopy(BitConverter.GetBytes(calculatedChecksum), 0, _rawBytes,
                508, 4);
        }

        public byte[] GetUpdatedHive()
        {
            return _rawBytes;
        }
    }
}
