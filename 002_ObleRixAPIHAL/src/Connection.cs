/*
 * Wraps a low-level port link and turns an XML communication description into readable data tables
 * and command tables for one device. The calls are expected in order: Identify first reads the
 * article number and firmware version from the device. AssignCommunicationDescriptionFile then
 * picks the version entry that matches that firmware and loads only the tracking, online and
 * command sections whose ids that entry names. Every parsed table keeps a reference to this
 * connection and sends through Send when it is read, so the link must be open for
 * CompleteIdentification and for any later Get. The private _FWVersion struct carries the chosen
 * ids from one reading step to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using props = ObleRix.API.HAL.Properties;

namespace ObleRix.API.HAL
{
    /// <summary>
    /// The inherited designation, article number and index are filled in while the description file
    /// is loaded.
    /// </summary>
    public class Connection : Article, IDisposable
    {
        /// <summary>
        /// Low-level link that does the actual port I/O; every I/O member here delegates to it, and
        /// Dispose disposes it.
        /// </summary>
        private readonly LLL.Connection _Connection;
        /// <summary>
        /// Ids and file details of the version entry chosen by ReadVersionTable. It is a struct
        /// held in a field, so its properties are set in place; Identify sets Version and the later
        /// Read steps use the id numbers.
        /// </summary>
        private VersionTable _FWVersion;

        /// <summary>
        /// Created empty in the constructor; Identify fills ArticleNumber and Version, and
        /// ReadVersionTable fills AvailableFWVersions.
        /// </summary>
        public Firmware Firmware { get; internal set; }
        public string Port
        {
            get
            {
                return _Connection.PortName;
            }
        }

        /// <summary>
        /// Passes straight through to the link; no value is kept here.
        /// </summary>
        public int ReadTimeoutMs
        {
            get
            {
                return this._Connection.ReadTimeoutMs;
            }
            set
            {
                this._Connection.ReadTimeoutMs = value;
            }
        }
        /// <summary>
        /// Set only by Identify; while it is true, later Identify calls return at once unless
        /// forced.
        /// </summary>
        public bool Identified { get; internal set; }
        /// <summary>
        /// Set by ReadDeviceDefinition; it keeps its default when the file has no bus config.
        /// </summary>
        public BusDefinition Bus { get; internal set; }
        /// <summary>
        /// The three lists are appended to by the Read methods and never cleared here, so loading a
        /// file a second time adds its tables again.
        /// </summary>
        public List<DataTableTemplate> TrackingDataList { get; internal set; } = new List<DataTableTemplate>();
        public List<DataTableTemplate> OnlineDataList { get; internal set; } = new List<DataTableTemplate>();
        public List<CommandTable> CommandsList { get; internal set; } = new List<CommandTable>();

        /// <summary>
        /// The link is only stored here, not opened; Open must be called before any table is read.
        /// </summary>
        internal Connection(LLL.Connection connection)
        {
            _Connection = connection;
            Firmware = new Firmware();
        }

        public void Dispose()
        {
            _Connection.Dispose();
        }

        /// <summary>
        /// Returns null instead of throwing when the element or the attribute is missing or its
        /// text is not a decimal integer. For example, "12" gives 12, while "0x0C" or "abc" give
        /// null. A null id later makes the matching Read step skip its section.
        /// </summary>
        private static int? ConvertValueAttribute(XElement xElement, string attribute)
        {
            var attr = xElement?.Attribute(attribute);
            if (attr == null || !int.TryParse(attr.Value, out int value))
                return null;
            return value;
        }

        /// <summary>
        /// Fixed byte widths per type, used by CheckAndCleanUp to fill in sizes that the file
        /// leaves at zero. STR_X has no fixed width and returns null, so its size must come from
        /// the file; any unlisted type throws.
        /// </summary>
        private static byte? GetLength(DataType type)
        {
            switch (type)
            {
                case DataType.UI_64: return 8;
                case DataType.SI_64: return 8;
                case DataType.UI_32: return 4;
                case DataType.SI_32: return 4;
                case DataType.UI_16: return 2;
                case DataType.SI_16: return 2;
                case DataType.UI_8: return 1;
                case DataType.SI_8: return 1;
                case DataType.STR_X: return null;
                case DataType.BF_8: return 1;
                case DataType.ENU: return 1;
                default: throw new ArgumentException("DataRec-Type invalid or unkown!");
            }
        }

        /// <summary>
        /// Reads the device designation that ToString prints; both the FileInfo element and its
        /// Device child are expected to be present.
        /// </summary>
        private void ReadFileInfo(XElement comFile)
        {
            var fileInfo = comFile.Element(props.XmlElements.ComFile_FileInfo);
            ArticleDesignation = fileInfo.Element(props.XmlElements.ComFile_FileInfo_Device).Value;
        }

        /// <summary>
        /// A missing device definition leaves Bus unchanged. Every bus config type attribute is
        /// checked, so the last one wins. A type that contains "CANopen" anywhere, compared
        /// case-sensitively, selects CANopen; for example "CANopen DS301" does. Anything else
        /// selects None.
        /// </summary>
        private void ReadDeviceDefinition(XElement comFile)
        {
            var deviceDef = comFile.Element(props.XmlElements.ComFile_DeviceDef);
            if (deviceDef == null)
            {
                return;
            }

            foreach (var item in deviceDef.Elements())
            {
                if (item.Name == props.XmlElements.ComFile_DeviceDef_BusConfig)
                {
                    foreach (var attribute in item.Attributes())
                    {
                        if (attribute.Name == props.XmlElements.ComFile_DeviceDef_BusConfig_Type)
                        {
                            if (attribute.Value.Contains("CANopen"))
                            {
                                Bus = BusDefinition.CANopen;
                            }
                            else
                            {
                                Bus = BusDefinition.None;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans every version entry, registers its source firmware file, and remembers the entry
        /// whose version equals the identified firmware version.
        /// </summary>
        private void ReadVersionTable(XElement comFile)
        {
            XElement correctVersion = null;
            Firmware.AvailableFWVersions = new Dictionary<Version, string>();
            foreach (var versionElement in comFile.Element(props.XmlElements.ComFile_VersionCNTRL).Elements())
            {
                // The top nibble of the low 16 bits is the major, the next nibble is the minor,
                // and the whole low byte is the build. So 0x1203 gives 1.2.3 and 0x12A3 gives
                // 1.2.163. This is the same layout Identify uses to build the firmware version, so
                // the two compare equal.
                var versionHex = Convert.ToInt32(versionElement.Attribute("VersionHex").Value, 16);

                // create version number
                Version lastVersion = new Version((versionHex & 0xF000) >> 12, (versionHex & 0x0F00) >> 8, versionHex & 0xFF);

                // add source fw file name (no sign up if not applicable)
                var src = versionElement.Attribute("SourceFWFile");
                // Entries whose source file is missing, empty or "na" in any case are not offered.
                // Two offered entries with the same version make Dictionary.Add throw.
                if (src != null && !string.IsNullOrEmpty(src.Value) && src.Value.ToLower() != "na")
                {
                    Firmware.AvailableFWVersions.Add(lastVersion, src.Value);
                }

                // find matching version and read it out
                if (lastVersion == Firmware.Version)
                {
                    correctVersion = versionElement;
                    // no break: the last matching entry is used
                }
            }

            // version not supported
            if (correctVersion == null)
            {
                // Also thrown when Identify has not set the firmware version, because no entry
                // then compares equal to it.
                throw new System.IO.FileNotFoundException("Version not supported!");
            }

            // Missing or non-numeric id attributes become null and switch off the matching
            // section; the text attributes fall back to an empty string.
            _FWVersion.IdtNr = ConvertValueAttribute(correctVersion, props.XmlElements.ComFile_VersionCNTRL_Version_IdtNr);
            _FWVersion.IddNr = ConvertValueAttribute(correctVersion, props.XmlElements.ComFile_VersionCNTRL_Version_IddNr);
            _FWVersion.IdCmdNr = ConvertValueAttribute(correctVersion, props.XmlElements.ComFile_VersionCNTRL_Version_IdCmdNr);
            _FWVersion.Info = correctVersion.Attribute(props.XmlElements.ComFile_VersionCNTRL_Version_Info)?.Value ?? string.Empty;
            _FWVersion.SourceFWFile = correctVersion.Attribute("SourceFWFile")?.Value ?? string.Empty;
            _FWVersion.Bootloader = correctVersion.Attribute(props.XmlElements.ComFile_VersionCNTRL_Version_Bootloader)?.Value ?? string.Empty;
        }

        /// <summary>
        /// Validates a table in place and fills in its record sizes. It returns false at the first
        /// failure, so records before that point may already have been resized. The command needs
        /// at least five characters with "#0D" or "#0d" at index 2: "RI#0D" passes, while "RI#1D"
        /// and "RI#0" fail. Each record needs a non-blank name, STR_X needs an explicit size and
        /// ENU needs a non-empty list. A zero size is then taken from GetLength, so SI_16 becomes
        /// 2.
        /// </summary>
        private bool CheckAndCleanUp(string command, List<DataRec> dataRecList)
        {
            // general info checking
            if (string.IsNullOrEmpty(command) || string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            // length info checking
            if (command.Length < 5)
            {
                return false;
            }

            // manufacturer specific
            if (command[2] != '#' || command[3] != '0' || (command[4] != 'D' && command[4] != 'd'))
            {
                return false;
            }

            // check datarecs
            foreach (var dataRec in dataRecList)
            {
                if (string.IsNullOrEmpty(dataRec.Name) || string.IsNullOrWhiteSpace(dataRec.Name))
                {
                    return false;
                }

                if (dataRec.RecType == DataType.STR_X && dataRec.Size == 0)
                {
                    return false;
                }

                if (dataRec.RecType == DataType.ENU)
                {
                    if (dataRec.List == null || dataRec.List.Count == 0)
                    {
                        return false;
                    }
                }

                dataRec.Size = dataRec.Size != 0 ? dataRec.Size : GetLength(dataRec.RecType).Value;
            }

            return true;
        }

        /// <summary>
        /// Both table kinds go through the same check on their Command and DataRecList.
        /// </summary>
        private bool CheckAndCleanUp(ref DataTableTemplate table)
        {
            return CheckAndCleanUp(table.Command, table.DataRecList);
        }

        private bool CheckAndCleanUp(ref CommandTable table)
        {
            return CheckAndCleanUp(table.Command, table.DataRecList);
        }

        /// <summary>
        /// Accepts decimal text or hex text with a lowercase 0x prefix; "0X1F" is not treated as
        /// hex and int.Parse throws FormatException on it. Each UserLevel value whose bits are all
        /// set in the number is kept, so combined flags are rebuilt from it. For example, "0xFF"
        /// keeps every level whose bits lie in the low byte.
        /// </summary>
        private UserLevel ParseUserLevel(string valueString)
        {
            int value;
            if (valueString.StartsWith("0x"))
            {
                value = int.Parse(valueString.Substring(2), System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                value = int.Parse(valueString);
            }

            var retVal = UserLevel.None;
            foreach (UserLevel level in Enum.GetValues(typeof(UserLevel)))
            {
                if ((value & (int)level) == (int)level)
                {
                    retVal |= level;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds one record per DataRec child, in document order, and leaves out any record named
        /// checksum in any case; the callers use those only to set SendsChecksum. Attributes not
        /// listed here are ignored, and a bad type, number or bool throws.
        /// </summary>
        private List<DataRec> ParseDataRecs(XElement table)
        {
            var datarecs = new List<DataRec>();

            var dataRecElements = table.Elements("DataRec")
                .Where(element => element.Attribute(props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Name)?.Value.ToLower() != "checksum");
            foreach (var dataRecElement in dataRecElements)
            {
                var dataRec = new DataRec();

                foreach (var attribute in dataRecElement.Attributes())
                {
                    if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Name)
                    {
                        dataRec.Name = attribute.Value;
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Type)
                    {
                        // The type text must match a DataType member name such as "UI_16";
                        // Enum.TryParse also accepts numeric text.
                        if (!Enum.TryParse(attribute.Value, out DataType result))
                        {
                            throw new System.FormatException("Can't parse type of dataRec! was \"" + attribute.Value + "\"");
                        }

                        dataRec.RecType = result;
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Factor)
                    {
                        // float.Parse uses the current culture, so the decimal separator follows
                        // the machine's settings.
                        dataRec.Factor = float.Parse(attribute.Value);
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Size)
                    {
                        dataRec.Size = byte.Parse(attribute.Value);
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Unit)
                    {
                        dataRec.Unit = attribute.Value;
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Digits)
                    {
                        dataRec.Digits = int.Parse(attribute.Value);
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Formula)
                    {
                        dataRec.Formula = attribute.Value;
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Show)
                    {
                        dataRec.Show = bool.Parse(attribute.Value);
                    }
                    else if (attribute.Name == "UserLevel")
                    {
                        dataRec.UserLevel = ParseUserLevel(attribute.Value);
                    }
                    else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_List)
                    {
                        // The list text is semicolon-separated key:label pairs, so "0:Off;1:On"
                        // gives {0: Off, 1: On}. Items without a colon, such as the empty one
                        // after a trailing semicolon, are skipped. A label that contains a colon
                        // keeps only its first part, so "2:a:b" maps 2 to "a". A repeated key
                        // throws.
                        dataRec.List = new Dictionary<int, string>();
                        var items = attribute.Value.Split(';');

                        foreach (var item in items)
                        {
                            if (item.Contains(':')) // avoid empty lines
                            {
                                dataRec.List.Add(int.Parse(item.Split(':')[0]), item.Split(':')[1]);
                            }
                        }
                    }
                }

                datarecs.Add(dataRec);
            }

            return datarecs;
        }

        /// <summary>
        /// Builds a readable table bound to this connection from the element's attributes and
        /// records, then validates it. A table that fails CheckAndCleanUp throws, which aborts the
        /// whole file load.
        /// </summary>
        private DataTableTemplate ParseDataTable(XElement table)
        {
            var dataTable = new DataTableTemplate(this);

            foreach (var attribute in table.Attributes())
            {
                if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_Command)
                {
                    dataTable.Command = attribute.Value;
                }
                else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_Intervall)
                {
                    dataTable.Intervall = double.Parse(attribute.Value);
                }
                else if (attribute.Name == props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_Info)
                {
                    dataTable.Info = attribute.Value;
                }
                else if (attribute.Name == "UserLevel")
                {
                    dataTable.UserLevel = ParseUserLevel(attribute.Value);
                }
            }
            dataTable.DataRecList = ParseDataRecs(table);
            // Checksum records were left out of DataRecList, so this flag is the only trace of
            // them; it is what the template passes to Send as hasChecksum.
            dataTable.SendsChecksum = 0 < table.Elements("DataRec")
                .Where(element => element.Attribute(props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Name)?.Value.ToLower() == "checksum")
                .Count();

            if (!CheckAndCleanUp(ref dataTable))
            {
                throw new Exception("Check or Clean failed!");
            }

            return dataTable;
        }

        /// <summary>
        /// Does nothing when the chosen version has no tracking id. Otherwise every TrackData node
        /// whose id equals it contributes all its child elements as tables, in order. A node
        /// without the id attribute throws during the filter.
        /// </summary>
        private void ReadTrackingData(XElement comFile)
        {
            if (_FWVersion.IdtNr != null)
            {
                var trackData = from node in comFile.Elements(props.XmlElements.ComFile_DiagnosticData).Elements(props.XmlElements.ComFile_DiagnosticData_TrackData)
                                where int.Parse(node.Attribute(props.XmlElements.ComFile_VersionCNTRL_Version_IdtNr).Value) == _FWVersion.IdtNr
                                select node;

                foreach (var xTable in trackData.Elements())
                {
                    var dataTable = ParseDataTable(xTable);
                    TrackingDataList.Add(dataTable);
                }
            }
        }

        /// <summary>
        /// Same selection as ReadTrackingData, but keyed on the online-data id and filling
        /// OnlineDataList.
        /// </summary>
        private void ReadOnlineData(XElement comFile)
        {
            if (_FWVersion.IddNr != null)
            {
                var offlineData = from node in comFile.Elements(props.XmlElements.ComFile_DiagnosticData).Elements(props.XmlElements.ComFile_DiagnosticData_OnlineData)
                                  where int.Parse(node.Attribute(props.XmlElements.ComFile_DiagnosticData_OnlineData_IddNr).Value) == _FWVersion.IddNr
                                  select node;

                foreach (var xTable in offlineData.Elements())
                {
                    var dataTable = ParseDataTable(xTable);
                    OnlineDataList.Add(dataTable);
                }
            }
        }

        /// <summary>
        /// Works like ParseDataTable, but for command tables. PrecompileCommand runs once the
        /// attributes have been read and before the records are parsed.
        /// </summary>
        private CommandTable ParseCommandTable(XElement table)
        {
            var commandTable = new CommandTable(this);

            foreach (var attribute in table.Attributes())
            {
                if (attribute.Name == props.XmlElements.ComFile_ControlsData_CommandData_CommandTable_Command)
                {
                    commandTable.Command = attribute.Value;
                }
                else if (attribute.Name == props.XmlElements.ComFile_ControlsData_CommandData_CommandTable_Caption)
                {
                    commandTable.Caption = attribute.Value;
                }
                else if (attribute.Name == props.XmlElements.ComFile_ControlsData_CommandData_CommandTable_ControlsData)
                {
                    commandTable.ControlsData = attribute.Value;
                }
                else if (attribute.Name == props.XmlElements.ComFile_ControlsData_CommandData_CommandTable_Hint)
                {
                    commandTable.Hint = attribute.Value;
                }
                else if (attribute.Name == props.XmlElements.ComFile_ControlsData_CommandData_CommandTable_Warning)
                {
                    commandTable.Warning = attribute.Value;
                }
                else if (attribute.Name == "UserLevel")
                {
                    commandTable.UserLevel = ParseUserLevel(attribute.Value);
                }
            }

            commandTable.PrecompileCommand();
            commandTable.DataRecList = ParseDataRecs(table);
            commandTable.SendsChecksum = 0 < table.Elements("DataRec")
                .Where(element => element.Attribute(props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Name)?.Value.ToLower() == "checksum")
                .Count();
            // Unlike checksum records, records named acknowledge stay in DataRecList; this flag
            // only notes that one exists.
            commandTable.SendsAcknowledge = 0 < table.Elements("DataRec")
                .Where(element => element.Attribute(props.XmlElements.ComFile_DiagnosticData_TrackData_DataTable_DataRec_Name)?.Value.ToLower() == "acknowledge")
                .Count();

            if (!CheckAndCleanUp(ref commandTable))
            {
                throw new Exception("Check or Clean failed!");
            }

            return commandTable;
        }

        /// <summary>
        /// Same selection as the data readers, but keyed on the command id and filling
        /// CommandsList.
        /// </summary>
        private void ReadCommands(XElement comFile)
        {
            if (_FWVersion.IdCmdNr != null)
            {
                var commands = from node in comFile.Elements(props.XmlElements.ComFile_ControlsData).Elements(props.XmlElements.ComFile_ControlsData_CommandData)
                               where int.Parse(node.Attribute(props.XmlElements.ComFile_ControlsData_CommandData_IdCmdNr).Value) == _FWVersion.IdCmdNr
                               select node;

                foreach (var xTable in commands.Elements())
                {
                    var dataTable = ParseCommandTable(xTable);
                    CommandsList.Add(dataTable);
                }
            }
        }

        /// <summary>
        /// Sends "RI#0D" live and expects its first value to be a number of the form article.index.
        /// For example, 123456.007 gives article 123456 and index 7. This throws if that table is
        /// absent. The index is rounded, since the decimals are not exact in floating point.
        /// </summary>
        private void CompleteIdentification()
        {
            double devIdent = Convert.ToDouble(TrackingDataList.Find(data => data.Command == "RI#0D").Get().DataRecList[0].Value);
            ArticleNumber = (int)devIdent;
            ArticleIndex = (byte)(Math.Round(devIdent * 1000) % 1000);
        }

        /// <summary>
        /// Asks the device for its identity, at most once unless force is set. The first six bytes
        /// are ASCII digits that form the firmware article number. Byte 6 holds the major version
        /// in its high nibble and the minor in its low nibble, and byte 7 holds the build. So
        /// "123456" followed by 0x21 and 0x05 gives article 123456 and version 2.1.5. Access,
        /// timeout and format errors return false; any other exception propagates.
        /// </summary>
        internal bool Identify(bool force = false)
        {
            if (Identified && !force)
            {
                return Identified;
            }

            try
            {
                var rawValue = _Connection.Identify();
                string tmp = string.Empty;
                for (int i = 0; i < 6; i++)
                {
                    tmp += ((char)rawValue[i]).ToString();
                }

                Firmware.ArticleNumber = int.Parse(tmp);
                Firmware.Version = new Version(rawValue[6] >> 4, rawValue[6] & 0b00001111, rawValue[7]);

                // Copied into _FWVersion as well; ReadVersionTable matches the file's entries
                // against Firmware.Version.
                _FWVersion.Version = Firmware.Version;
                Identified = true;
            }
            catch (UnauthorizedAccessException)
            {
                Identified = false;
            }
            catch (TimeoutException)
            {
                Identified = false;
            }
            catch (FormatException)
            {
                Identified = false;
            }

            return Identified;
        }

        /// <summary>
        /// Loads the description in a fixed order. The version step needs Firmware.Version from
        /// Identify, and the three section readers need the ids it picks. CompleteIdentification
        /// needs the tracking tables and an open link, because it reads the device. An exception
        /// from any step leaves the results of earlier steps in place and is rethrown unchanged.
        /// </summary>
        internal void AssignCommunicationDescriptionFile(XElement comFile)
        {
            try
            {
                ReadFileInfo(comFile);
                ReadDeviceDefinition(comFile);
                ReadVersionTable(comFile);
                ReadTrackingData(comFile);
                ReadOnlineData(comFile);
                ReadCommands(comFile);
                CompleteIdentification();
            }
            catch (System.IO.FileNotFoundException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Open()
        {
            _Connection.Open();
        }

        public void Close()
        {
            _Connection.Close();
        }

        /// <summary>
        /// Used by every table's Get; respBytes is the table's summed record size and hasChecksum
        /// is its SendsChecksum flag.
        /// </summary>
        public byte[] Send(string command, int respBytes, bool hasChecksum)
        {
            return _Connection.Send(command, respBytes, hasChecksum);
        }
        /// <summary>
        /// Prints only the designation read by ReadFileInfo, followed by a newline.
        /// </summary>
        public override string ToString()
        {
            return $"System \"{base.ArticleDesignation}\"\n";
        }
    }
}
