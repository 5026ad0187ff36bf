/*
 * Carries an install's XML file record, modified pak record and slot-backup path.
 */
namespace GarsaZo.Core.Patching
{
    public sealed class FareverInstallResult
    {
        public PatchFileRecord XmlFile { get; set; }
        public PatchFileRecord PakModificato { get; set; }
        public string SlotBackupPath { get; set; }
    }


}
