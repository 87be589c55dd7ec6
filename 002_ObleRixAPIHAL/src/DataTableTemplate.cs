/*
 * Describes a readable table parsed from the description file and reads it on request. Get sends
 * Command through the owning Connection and wraps the reply in a new DataTable, which copies this
 * template's records.
 */
using System;
using System.Collections.Generic;

namespace ObleRix.API.HAL
{
    public class DataTableTemplate
    {
        internal List<DataRec> DataRecList { get; set; }
        readonly Func<byte[]> _SendFunction;

        public string Command { get; internal set; }
        public double Intervall { get; internal set; }
        public string Info { get; internal set; }
        public bool SendsChecksum { get; internal set; }
        /// <summary>
        /// Recomputed on every read; a UI_16 and a SI_32 record, for example, give 6. The sizes are
        /// only complete after CheckAndCleanUp has filled in the zeros.
        /// </summary>
        public int ResponseLength
        {
            get
            {
                int retVal = 0;
                foreach (var dataRec in DataRecList)
                {
                    retVal += dataRec.Size;
                }

                return retVal;
            }
        }
        public UserLevel UserLevel { get; internal set; } = UserLevel.Standard | UserLevel.Maintainer | UserLevel.Expert | UserLevel.Admin;

        /// <summary>
        /// The closure reads Command, ResponseLength and SendsChecksum only when called, so the
        /// values the parser sets after construction are the ones sent.
        /// </summary>
        internal DataTableTemplate(Connection owner)
        {
            _SendFunction = () =>
            {
                return owner.Send(Command, ResponseLength, SendsChecksum);
            };

            DataRecList = new List<DataRec>();
        }

        public override string ToString()
        {
            var retVal = $"Command {this.Command} - {this.Info} | Datapoints:\n";
            foreach (var dataRec in DataRecList)
            {
                retVal += $"  - {dataRec.Name,-22} : {dataRec.RawValue}\n";
            }

            return retVal;
        }

        /// <summary>
        /// Every call queries the device again.
        /// </summary>
        public DataTable Get()
        {
            var rawValue = _SendFunction();
            return new DataTable(this, rawValue);
        }
    }
}
