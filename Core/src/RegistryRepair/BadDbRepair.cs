/*
 * Repairs a COMPONENTS hive rejected with ERROR_BADDB by making its primary and secondary sequence
 * numbers equal. RunRepair edits the hive bytes in memory, and WriteToDisk writes them back to the
 * hive file. RunPostRepair then checks the file on disk by loading it into the registry under a
 * random key. The steps must run in that order for the check to mean anything.
 */
using System;
using System.IO;
using NLog;
using Registry;
using Vanara.PInvoke;
using Core.Utils;

namespace Core.RegistryRepair
{
    public class BadDbRepair : BaseRepair
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private EditableRawHive _editableRawHive;

        public override RepairType Type { get; } = RepairType.ERROR_BADDB;
        public override string Description { get; } =  "ERROR_BADDB - sequence numbers are mismatched"; 
        
        public BadDbRepair(ComponentsHive hive) : base(hive)
        {
            // Edits are made in the loaded hive's own byte array, which EditableRawHive does not
            // copy; nothing reaches the file until WriteToDisk runs.
            _editableRawHive = new EditableRawHive(_hive.LoadedHive.FileBytes);
        }

        public override RepairResult RunPreRepair()
        {
            return new RepairResult(RepairResult.Stage.PRE_REPAIR) {Success = true, LogMessage = "Nothing to do" };
        }


        public override RepairResult RunRepair()
        {
            // Reads the four bytes at offset 4 of the hive header as the current primary sequence
            // number, in machine byte order.
            var primarySequenceNumber = BitConverter.ToUInt32(_hive.LoadedHive.ReadBytesFromHive(4, 4), 0);
            primarySequenceNumber++;
            // For example, 41 becomes 42, while 255 becomes 256 and is reset to 0.
            if (primarySequenceNumber == 256)
            {
                primarySequenceNumber = 0;
            }
            
            _editableRawHive.PrimarySequenceNumber = primarySequenceNumber;

            //Also update secondary number
            _editableRawHive.SecondarySequenceNumber = primarySequenceNumber;
            
            // The checksum is recomputed after both writes so that it covers the new values.
            _editableRawHive.UpdateChecksum();
            
            return new RepairResult(RepairResult.Stage.REPAIR) { Success = true, LogMessage = $"Successfully updated primary and secondary sequence numbers to {primarySequenceNumber}"};
        }

        
        public override RepairResult RunPostRepair()
        {
            var tempKey = Utils.Utils.Get8CharacterRandomString();
            // The load test mounts the file under HKEY_LOCAL_MACHINE with a random 8-character key
            // name.
            var load = Utils.Utils.LoadHiveInRegedit(_hive.ExpandedFilePath, HKEY.HKEY_LOCAL_MACHINE, tempKey, out var error, true);
            
            if (load) {
                Logger.Info("Hive successfully loaded in Regedit - repair successful");
                return new RepairResult(RepairResult.Stage.POST_REPAIR) { Success = true, LogMessage = "Hive successfully loaded in Regedit without error" };
            }
            
            // On failure the error is turned into an HRESULT string for both the log and the
            // result message.
            var hresult = error.ToHRESULT().ToString();
            Logger.Warn("Repair failed. Hive failed regedit load test with error {e}", hresult);
            return new RepairResult(RepairResult.Stage.POST_REPAIR) { Success = false, LogMessage = $"ERROR_BADDB repair failed - hive failed regedit load test with error {hresult}" };
        }

        public override bool WriteToDisk()
        {
            try
            {
                // Overwrites the whole hive file; any exception is logged and reported as false
                // instead of being thrown.
                File.WriteAllBytes(_hive.ExpandedFilePath, _editableRawHive.GetUpdatedHive());
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "ERROR_BADDB repair failed to update registry hive");
                return false;
            }
        }
    }
}
