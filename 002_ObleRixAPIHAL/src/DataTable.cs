/*
 * Holds one decoded reading of a table: the template's settings, a timestamp taken at
 * construction, and private record copies filled from the response bytes. DataTableTemplate.Get
 * creates it from the bytes that Send returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleRix.API.HAL
{
    public class DataTable
    {
        public DateTime Timestamp { get; }
        public string Command { get; }
        public double Intervall { get; }
        public string Info { get; }
        public bool SendsChecksum { get; }
        public List<DataRec> DataRecList { get; }
        public int ResponseLength { get; }
        public UserLevel UserLevel { get; }

        internal DataTable(DataTableTemplate template, byte[] values)
        {
            Timestamp = DateTime.Now;
            Command = template.Command;
            Intervall = template.Intervall;
            Info = template.Info;
            SendsChecksum = template.SendsChecksum;
            ResponseLength = template.ResponseLength;
            UserLevel = template.UserLevel;

            // Each DataTable gets its own copies of the template's records, so a later Get does not
            // change the values seen through earlier tables.
            var tmpArray = new DataRec[template.DataRecList.Count];
            template.DataRecList.CopyTo(tmpArray);
            DataRecList = tmpArray.Select(dataRec => dataRec.Copy()).ToList();

            FillDataRecs(values);
        }

        /// <summary>
        /// Cuts the response into consecutive slices, each the Size of its record; sizes 2 and 4,
        /// for example, take bytes 0-1 and 2-5. The array must hold at least ResponseLength bytes,
        /// and any extra bytes are ignored.
        /// </summary>
        private void FillDataRecs(byte[] array)
        {
            int idx = 0;
            foreach (var dataRec in DataRecList)
            {
                var tmpBytes = new List<byte>();
                for (int i = 0; i < dataRec.Size; i++)
                {
                    tmpBytes.Add(array[idx]);
                    ++idx;
                }
                dataRec.Fill(tmpBytes.ToArray());
            }
        }

        /// <summary>
        /// Value is decoded again for each record while this text is built.
        /// </summary>
        public override string ToString()
        {
            var retVal = $"Command {Command} - {Info} | {Timestamp.ToString()} | Datapoints:\n";

            foreach (var dataRec in DataRecList)
            {
                retVal += $"  - {dataRec.Name,-22} : {dataRec.Value}\n";
            }

            return retVal;
        }
    }
}
