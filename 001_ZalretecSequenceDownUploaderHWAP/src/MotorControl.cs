using System;
using System.Collections.Generic;
using System.Linq;
using ObleRix.API.HAL;


namespace Zalretec.SequenceDownUploader.HW.API
{
    /// <summary>
    /// Library for connection and finding the COM-Port of a device
    /// </summary>
    public static class MotorControl
    {
        // Define a List which contains all availible connections(COM-Ports)
        private static List<Connection> _Connections = new List<Connection>();


        // Prevents accidentally downloading new sequences; reads and sets the HAL setting
        public static bool PreventDownloading
        {
            get { return CommunicationManager.PreventDownloading; }
            set { SetPreventDownloadingBool(value); }
        }
        /// <summary>
        /// Runs once before first use, so the HAL starts with downloading blocked until a caller
        /// clears it.
        /// </summary>
        static MotorControl()
        {
            // Pass default value to the HAL
            SetPreventDownloadingBool(true);
        }
      

        /// <summary>
        /// Returns the Version of the ObleRix HAL in use
        /// </summary>
        public static Version HalVersion
        {
            get
            {
                return About.Version;
            }
        }

        /// <summary>
        /// Closes and disposes all all availible connections(COM-Port)
        /// </summary>
        private static void ClearConnections()
        {
            // The field starts non-null and is never replaced, so this check never fails in the
            // shown code.
            if (_Connections != null)
            {
                foreach (Connection con in _Connections)
                    con.Dispose();

                _Connections.Clear();
            }
        }

        /// <summary>
        /// Closes and disposes all all availible connections(COM-Port) when exiting this library
        /// </summary>
        public static void Dispose()
        {
            // Locks on the list object, which is never replaced, so it excludes the searches and
            // the device calls from each other.
            lock (_Connections)
            {
                ClearConnections();
            }
        }

        /// <summary>
        /// Scans all availible ports and tries to find connected devices
        /// </summary>
        /// <returns>
        /// List of found devices connected to the host pc
        /// </returns>
        public static List<Connection> SearchDevices()
        {
            // Disposes any earlier connections before the scan, so Connection objects from a
            // previous search must not be used after this call.
            Dispose();

            List<Connection> availibleConnections = new List<Connection>();

            try
            {
                availibleConnections = CommunicationManager.SearchDevices(true);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Console.WriteLine("Can't load needed file. Connecting devices not possible.");
                // Rethrowing with "throw ex" resets the stack trace to this line.
                throw ex;
            }
            catch (System.Xml.XmlException ex)
            {
                Console.WriteLine("Not able to connect motor.\nOne or multiple driver communication XMLs may be invalid.");
                throw ex;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unknown error during device search.");
                throw ex;
            }

            // Stored under the lock, then used by Dispose and DisposeSystem.
            lock (_Connections) _Connections.AddRange(availibleConnections);
            return availibleConnections;
        }

        /// <summary>
        /// Scans a specific ports and tries to find connected devices
        /// </summary>
        /// <param name="comPort">
        /// Name of COM-port to search the device
        /// </param>
        /// <returns>
        /// Found device connected to the host pc
        /// </returns>
        public static Connection SearchDevice(string comPort)
        {
            // Earlier connections are disposed even if this port then fails to answer, which
            // leaves no connection tracked.
            Dispose();

            List<Connection> availibleConnections = new List<Connection>();

            try
            {
                Connection conn = CommunicationManager.SearchDevice(comPort, true);
                availibleConnections.Add(conn);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Console.WriteLine("Can't load needed file. Connecting devices not possible.");
                throw ex;
            }
            catch (System.Xml.XmlException ex)
            {
                Console.WriteLine("Not able to connect motor.\nOne or multiple driver communication XMLs may be invalid.");
                throw ex;
            }
            catch (KeyNotFoundException ex)
            {
                // Raised when the requested port name is not among the ports found.
                Console.WriteLine("Not able to connect motor.\nDesired COM-Port not found.");
                throw ex;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unknown error during device search.");
                throw ex;
            }

            lock (_Connections) _Connections.AddRange(availibleConnections);
            // The list holds exactly one entry here, so First never throws.
            return availibleConnections.First();
        }


        /// <summary>
        ///  Writes a sequence for speed profile on Drive
        ///  Only 16 Bytes, for more speeds store it inside the sequence
        /// 
        ///  A pt const 	= 0;	// Preselection: start of sequence
        ///  A vt const 	= 1;	// Preselection: start of s equence
        ///  At const 	= 2;	// Preselection: start of sequence
        ///  Ad const 	= 3;	// Preselection: start of sequence
        ///  n1 const 	= 4;	// constant speed in [*0.001 1/s]
        ///  dn1 const 	= 5;	// acceleration in  [*10 1/s2]
        ///  STEP const 	= 6;	// Step per revolution
        ///  JRatio const 	= 7;	// Inertia ration [%]
        ///  n1 const 	= 8;	// constant speed in [*0.001 1/s]
        ///  dn1 const 	= 9;	// acceleration in  [*10 1/s2]
        ///  INIDIR const	= 10;	// Init Direction
        ///  INIPSIZE const = 11;	// Init Partsize
        ///  n2 const 	= 12;	// constant speed in [*0.001 1/s]
        ///  dn2 const 	= 13;	// acceleration in  [*10 1/s2]
        ///  n3 const 	= 14;	// constant speed in [*0.001 1/s]
        ///  dn3 const 	= 15;	// acceleration in  [*10 1/s2]
        /// </summary>
        /// <param name="connection">
        /// Storage Connection
        /// </param>
        /// <param name="address">
        /// Address of storage partition
        /// </param>
        /// <param name="sequence">
        /// Byte-Array including full sequence
        /// [0]: A pt const; 			Preselection: start of constant speed
        /// [1]: A vt const; 			Preselection: start of variable table
        /// [2]: A t1 const; 			Preselection: start of speed for time "Time 1"   
        /// [3]: A t2 const; 			Preselection: start of speed for time "Time 2",
        /// [4...5]: n1 const; 			constant speed in [*0.001 1/s]
        /// [6...7]: dn1 const; 		acceleration in  [*10 1/s2]
        /// [8...9]: STEP const; 		Steps per revolution
        /// [10...11]: JRatio const;	Inertia ration [%]
        /// [12...13]: n1 const; 		constant speed in [*0.001 1/s]
        /// [14...15]: dn1 const; 		acceleration in  [*10 1/s2]
        /// </param>
        /// <returns>
        /// "true"       writing sequence succeeded
        /// "false"	     writing sequence failed
        /// </returns>
        public static bool WriteSequence(Connection connection, UInt16 address, byte[] sequence)
        {
            // Holds the shared lock for the whole send and reply, so only one command is on the
            // bus at a time.
            lock (_Connections)
            {
                try
                {//ds#r#d[da0][da1][da2][da3][da4][da5][da6][da7][da8][da9][da10][da11][da12][da13][da14][da15]#cc#cc
                    // Needs at least 16 bytes; a shorter array or a missing "Ds#0D" command
                    // throws, and the catch turns that into false, so false does not say which
                    // step failed.
                    return connection.CommandsList.Find(cmd => cmd.Command.StartsWith("Ds#0D")).Send
                    (
                        address,
                        sequence[0],
                        sequence[1],
                        sequence[2],
                        sequence[3],

                        sequence[4],
                        sequence[5],
                        sequence[6],
                        sequence[7],

                        sequence[8],
                        sequence[9],
                        sequence[10],
                        sequence[11],

                        sequence[12],
                        sequence[13],
                        sequence[14],
                        sequence[15]
                    );
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Reads a sequence for speed profile (16 Bytes) on Drive
        /// </summary>
        /// <param name="connection">
        /// Storage Connection
        /// </param>
        /// <param name="address">
        /// Address of storage partition
        /// </param>
        /// <returns>
        /// Read Sequence(Array of 16 Bytes)
        /// </returns>
        public static byte[] ReadSequence(Connection connection, UInt16 address)
        {
            byte[] readSequence = new byte[16];

            lock (_Connections)
            {
                // The pattern here is upper-case "DS#0D", unlike WriteSequence, and StartsWith
                // compares case-sensitively.
                CommandTable ct = connection.CommandsList.Find(cmd => cmd.Command.StartsWith("DS#0D"));

                // A missing command or a failed send throws a plain Exception with no message,
                // unlike WriteSequence, which returns false.
                if (ct != null && ct.Send(address))
                {
                    // Reads four 4-byte records: records 1 to 4 fill bytes 0-3, 4-7, 8-11 and
                    // 12-15. Record 0 is skipped.
                    for (int i = 0; i < readSequence.Length / 4; i++)
                    {
                        readSequence[i * 4 + 0] = ct.DataRecList[i + 1].RawValue[0];
                        readSequence[i * 4 + 1] = ct.DataRecList[i + 1].RawValue[1];
                        readSequence[i * 4 + 2] = ct.DataRecList[i + 1].RawValue[2];
                        readSequence[i * 4 + 3] = ct.DataRecList[i + 1].RawValue[3];
                    }
                }
                else
                    throw new Exception();
            }

            return readSequence;
        }

        /// <summary>
        /// Sets wether the read only memory address can be parsed (0x0000-0x1FFF) or not
        /// </summary>
        /// <param name="preventDowload">
        /// </param>
        public static void SetPreventDownloadingBool(bool preventDowload)
        {
            // Static HAL setting, so it applies to every connection at once.
            CommunicationManager.PreventDownloading = preventDowload;
        }


        /// <summary>
        /// Get Sequence Version from device
        /// </summary>
        /// <param name="connection">
        /// Connection to a MCU
        /// </param>
        /// <returns>
        /// String with version number of loaded sequence
        /// if reading fails N/A
        /// </returns>
        public static string GetSequenceVersion(Connection connection)
        {
            // Tries three ways in order: the "RU" command, then the "DS" command from the command
            // table, then a raw send.
            lock (_Connections)
            {
                // try old but still used Version with "RU"
                var buttonGetVersion = connection.CommandsList.FirstOrDefault(cmd => cmd.Command.Contains("RU#0D#00#00#CK"));
                byte major = 0;
                byte minor = 0;
                byte patch = 0;

                if (buttonGetVersion != null)
                {
                    buttonGetVersion.Send();
                }
                else // new sequence-download
                {
                    buttonGetVersion = connection.CommandsList.Find(cmd => cmd.Command.StartsWith("DS#0D#XL2[0x0010]#CK"));
                    // The second Find repeats the one just checked and returns the same command.
                    if (buttonGetVersion != null)
                    {
                        buttonGetVersion = connection.CommandsList.Find(cmd => cmd.Command.StartsWith("DS#0D#XL2[0x0010]#CK"));
                        buttonGetVersion.Send();
                    }
                    else
                    {
                        // old Version with MCU in Booting!
                        try
                        {
                            // Raw reply of 18 bytes. Byte 2 packs major in the high nibble and
                            // minor in the low nibble, and byte 1 is the patch. For example 0x21
                            // and 0x05 give "2.1.5".
                            List<Byte> recBytes = new List<byte>(connection.Send("DS#0D#XL2[0x0010]#CK", 18, true));
                            major = Convert.ToByte(recBytes[2] >> 4);
                            minor = Convert.ToByte(recBytes[2] & 0x0F);
                            patch = Convert.ToByte(recBytes[1]);
                            return new Version(major, minor, patch).ToString();
                        }
                        catch
                        {
                            // N/A when not reading version number
                            return "N/A";
                        }
                    }
                }

                // Same packing as the raw reply: 0x21 in RawValue[1] and 0x05 in RawValue[0] give
                // "2.1.5". No catch here, so a failure in these two paths propagates instead of
                // returning "N/A".
                major = Convert.ToByte(buttonGetVersion.DataRecList[1].RawValue[1] >> 4);
                minor = Convert.ToByte(buttonGetVersion.DataRecList[1].RawValue[1] & 0x0F);
                patch = Convert.ToByte(buttonGetVersion.DataRecList[1].RawValue[0]);
                return new Version(major, minor, patch).ToString();
            }
        }

        /// <summary>
        /// Get Sequence Description from device
        /// </summary>
        /// <param name="connection">
        /// Connection to a MCU
        /// </param>
        /// <returns>
        /// String with description of loaded sequence
        /// if reading fails N/A
        /// </returns>
        public static string GetSequenceDescription(Connection connection)
        {
            lock (_Connections)
            {
                string desc = "";

                // try old but still used Version with "RU"
                var buttonGetVersion = connection.CommandsList.FirstOrDefault(cmd => cmd.Command.Contains("RU#0D#00#00#CK"));

                // old method
                if (buttonGetVersion != null)
                {
                    buttonGetVersion.Send();
                    // Old layout: the description is the fourth data record of the "RU" reply.
                    desc += buttonGetVersion.DataRecList[3].Value.ToString();
                }
                else // new sequence-download
                {
                    // new Description 0x14 - 0x24
                    buttonGetVersion = connection.CommandsList.FirstOrDefault(cmd => cmd.Command.Contains("DS#0D#XL2[0x0014]#CK"));
                    // The description spans two reads, at addresses 0x0014 and 0x0024. The second
                    // command is not null-checked.
                    if (buttonGetVersion != null)
                    {
                        buttonGetVersion.Send();
                        desc += buttonGetVersion.DataRecList[1].Value.ToString();
                        buttonGetVersion = connection.CommandsList.FirstOrDefault(cmd => cmd.Command.Contains("DS#0D#XL2[0x0024]#CK"));
                        buttonGetVersion.Send();
                        buttonGetVersion.DataRecList[1].ToString();
                        desc += buttonGetVersion.DataRecList[1].Value.ToString();
                        // remove wrong CR (0x0d) in string (after "XL2")
                        desc = desc.Substring(0, desc.Length - 4);
                    }
                    else
                    // Old Way with sending without Visual Elements
                    {
                        try
                        {
                            List<Byte> desc1 = new List<byte>(connection.Send("DS#0D#XL2[0x0014]#CK", 18, true));
                            List<Byte> desc2 = new List<byte>(connection.Send("DS#0D#XL2[0x0024]#CK", 18, true));
                            // Raw fallback joins the 16 data characters after the status byte of
                            // both replies and trims four characters, as the table path does.
                            desc = new string(desc1.Skip(1).Take(16).Concat(desc2.Skip(1).Take(16)).Select(b => (char)b).ToArray());
                            desc = desc.Substring(0, desc.Length - 4);
                        }
                        catch
                        {
                            // N/A when not reading description
                            desc = "N/A";
                        }
                    }

                }
                // Stays empty only if the returned values are themselves empty.
                return desc;


            }
        }

        /// <summary>
        /// Gets the appState of the selected device [read str-data r1]
        /// Provides no Error-Messages
        /// </summary>
        /// <param name="selectedConnection">
        /// Conenction to pring the device
        /// </param>
        /// <returns>
        /// AppState as an enum as the state of the currently active firmware
        /// </returns>
        public static Enumerations.EnAppState PingDeviceWithAppStateReturn(Connection selectedConnection)
        {//r#d[method][address][data]
            // Takes no lock, unlike the other device calls, so it can run at the same time as them
            // on the same connection.
            DataTable pingDevResult;
            try
            {
                // The ID reply is discarded; the send only has to succeed, since any exception is
                // reported as Offline.
                selectedConnection.Send("ID#0D", 8, true);
                pingDevResult = selectedConnection.OnlineDataList.Where(cmd => cmd.Command.Contains("R1#0D")).First().Get();
            }
            catch (Exception)
            {
                // no connection to device found: Return Offline
                pingDevResult = null;
            }
            if (pingDevResult == null)
                return Enumerations.EnAppState.Offline;
            else
                try
                {
                    // Enum.Parse also accepts numeric text outside the defined members without
                    // throwing, so an undefined code is mapped to Unknown here.
                    var appState = (Enumerations.EnAppState)Enum.Parse(typeof(Enumerations.EnAppState), pingDevResult.DataRecList[0].Value.ToString());
                    return Enum.IsDefined(typeof(Enumerations.EnAppState), appState) ? appState : Enumerations.EnAppState.Unknown;
                }
                catch
                {
                    // Should never happen
                    return Enumerations.EnAppState.Unknown;
                }
        }

        /// <summary>
        /// Disposes a selected connection
        /// </summary>
        /// <param name="connection">
        /// Connection to dispose
        /// </param>
        public static void DisposeSystem(Connection connection)
        {
            lock (_Connections)
            {
                // Only connections from the latest search are disposed, and each one stays in the
                // list after disposal.
                if (_Connections.Contains(connection))
                    connection.Dispose();
            }
        }

    }
}
