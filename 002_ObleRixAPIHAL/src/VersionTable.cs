/*
 * Plain holders for per-version ids. In VersionTable, Connection treats a null id as the signal to
 * skip the matching section. CanVersionTable has a similar shape, with non-nullable SdoNr and
 * PdoNr.
 */
using System;

namespace ObleRix.API.HAL
{
    public struct VersionTable
    {
        public Version Version { get; set; }
        public int? IdtNr { get; set; }
        public int? IddNr { get; set; }
        public int? IdCmdNr { get; set; }
        public string Info { get; set; }
        public string SourceFWFile { get; set; }
        public string Bootloader { get; set; }
    }

    public struct CanVersionTable
    {
        public Version Version { get; set; }
        public int SdoNr { get; set; }
        public int PdoNr { get; set; }
        public string Info { get; set; }
        public string Bootloader { get; set; }
    }
}
