/*
 * Finds devices on serial ports and attaches each one's communication description XML. Files are
 * fetched through FileLoader into a local application data folder, which the static constructor
 * creates. A device list maps a firmware article number to a description file name. SearchDevices
 * probes every port at 38400 baud, identifies the device, looks it up, loads its description and
 * caches the resulting connections. Connections runs that search on first access.
 */
namespace ObleRix.API.HAL
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using API.HAL.Properties;
    using Zalretec.Loader;
    using System.IO.Ports;
    using System.Diagnostics;

    public static class CommunicationManager
    {
        /// <summary>
        /// Null until a search has run; afterwards Connections returns it without probing again.
        /// </summary>
        private static List<Connection> _Connections;

        /// <summary>
        /// Ends with a backslash so file names can be appended directly.
        /// </summary>
        private static string _StorePath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Zalretec\ObleRix\API\";

        public static List<Connection> Connections => _Connections ?? SearchDevices();
        
        /// <summary>
        /// Passed to FileLoader.LoadFile on every document load.
        /// </summary>
        public static bool PreventDownloading { get; set; } = false;

        static CommunicationManager()
        {
            // Makes sure the store folder exists before any load; an existing folder is left as it
            // is.
            Directory.CreateDirectory(_StorePath);
        }

        /// <summary>
        /// Builds the local path and download URL for the requested document. It returns null in
        /// three cases: a description is asked for without a name, the loader reports NotAvailable,
        /// or the file is not valid XML (which is logged through Trace).
        /// </summary>
        private static XElement GetXmlFile(Document document, string name = null)
        {
            string path = _StorePath;

            string url = string.Empty;

            switch (document)
            {
                case Document.DeviceList:
                    path += Properties.Settings.Default.DeviceListXmlName;
                    url = Properties.Settings.Default.DeviceListXmlUrl;
                    break;
                case Document.CommunicationDescription:
                    if (name == null)
                    {
                        return null;
                    }
                    path += name;
                    url = Properties.Settings.Default.CommunicationDescriptionFilesFolderUrl + name;
                    break;
            }

            XElement ret = null;

            Status status = FileLoader.LoadFile(path, url, PreventDownloading);
            // Any status other than NotAvailable is taken to mean the file now exists at the local
            // path.
            if (status != Status.NotAvailable)
            {
                try
                {
                    ret = XElement.Load(path);
                }
                catch (XmlException)
                {
                    Trace.WriteLine("XmlException in communication xml.");
                    ret = null;
                }
            }
            else
            {
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Throws FileNotFoundException when the device list cannot be loaded, so both searches
        /// fail before opening any port. It returns the list child element.
        /// </summary>
        private static XElement GetDriverCommunicationFilesList()
        {
            XElement xml = GetXmlFile(Document.DeviceList);

            if (xml != null)
            {
                return xml.Element(XmlElements.DiagData_DeviceList);
            }
            else
            {
                throw new FileNotFoundException("Can't load DeviceList.xml!");
            }

        }

        /// <summary>
        /// Only checks that the description loads; callers parse it again from the store folder.
        /// </summary>
        private static bool LoadCommunicationDescription(string name)
        {
            return GetXmlFile(Document.CommunicationDescription, name) != null;
        }

        /// <summary>
        /// Each port ends in one of four cases: identified and described, identification failed, no
        /// matching device entry, or the description would not load. In the last three the
        /// connection is marked unidentified and is either disposed or returned, depending on
        /// ignoreUnknownDevices.
        /// </summary>
        public static List<Connection> SearchDevices(bool ignoreUnknownDevices = true)
        {
            XElement driverPaths = GetDriverCommunicationFilesList();
            List<Connection> ret = new List<Connection>();

            foreach (string portStr in SerialPort.GetPortNames())
            {
                Connection con = new Connection(new API.LLL.Connection(portStr, 38400));

                if (con.Identify(false))
                {
                    // Matches the device entry's software code number attribute against the
                    // firmware article number as text; with duplicate entries the first one is
                    // used.
                    if (driverPaths.Elements().Where(device => device.Attribute(XmlElements.DiagData_DeviceList_Device_SoftwareCodeNumber).Value == con.Firmware.ArticleNumber.ToString()).Count() > 0)
                    {
                        string communicationDescriptionFileName = driverPaths.Elements().Where(device => device.Attribute(XmlElements.DiagData_DeviceList_Device_SoftwareCodeNumber).Value == con.Firmware.ArticleNumber.ToString()).First().Attribute(XmlElements.DiagData_DeviceList_Device_DescriptionFileName).Value;

                        if (LoadCommunicationDescription(communicationDescriptionFileName))
                        {
                            con.AssignCommunicationDescriptionFile(XElement.Load(_StorePath + communicationDescriptionFileName));
                            ret.Add(con);
                        }
                        else
                        {
                            con.Identified = false;

                            if (ignoreUnknownDevices)
                            {
                                con.Dispose();
                            }
                            else
                            {
                                ret.Add(con);
                            }
                        }
                    }
                    else
                    {
                        con.Identified = false;

                        if (ignoreUnknownDevices)
                        {
                            con.Dispose();
                        }
                        else
                        {
                            ret.Add(con);
                        }
                    }
                }
                else
                {
                    con.Identified = false;

                    if (ignoreUnknownDevices)
                    {
                        con.Dispose();
                    }
                    else
                    {
                        ret.Add(con);
                    }
                }
            }

            // Replaces the cache, so Connections returns this list, possibly empty, from now on.
            _Connections = ret;

            return _Connections;
        }

        /// <summary>
        /// Probes a single port, upper-cased so "com3" becomes "COM3", and does not update the
        /// cached Connections list.
        /// </summary>
        public static Connection SearchDevice(string comPort, bool ignoreUnknownDevices = true)
        {
            XElement driverPaths = GetDriverCommunicationFilesList();
            Connection con = new Connection(new API.LLL.Connection(comPort.ToUpper(), 38400));

            if (con.Identify(false))
            {
                if (driverPaths.Elements().Where(device => device.Attribute(XmlElements.DiagData_DeviceList_Device_SoftwareCodeNumber).Value == con.Firmware.ArticleNumber.ToString()).Count() > 0)
                {
                    string communicationDescriptionFileName = driverPaths.Elements().Where(device => device.Attribute(XmlElements.DiagData_DeviceList_Device_SoftwareCodeNumber).Value == con.Firmware.ArticleNumber.ToString()).First().Attribute(XmlElements.DiagData_DeviceList_Device_DescriptionFileName).Value;

                    if (LoadCommunicationDescription(communicationDescriptionFileName))
                    {
                        con.AssignCommunicationDescriptionFile(XElement.Load(_StorePath + communicationDescriptionFileName));

                        return con;
                    }
                    else
                    {
                        con.Identified = false;

                        if (ignoreUnknownDevices)
                        {
                            con.Dispose();
                        }
                        else
                        {
                            return con;
                        }
                    }
                }
                else
                {
                    con.Identified = false;

                    if (ignoreUnknownDevices)
                    {
                        con.Dispose();
                    }
                    else
                    {
                        return con;
                    }
                }
            }
            else
            {
                con.Identified = false;

                if (ignoreUnknownDevices)
                {
                    con.Dispose();
                }
                else
                {
                    return con;
                }
            }

            // Reached only when ignoreUnknownDevices is true and the device could not be fully
            // identified; the connection has already been disposed.
            throw new KeyNotFoundException();
        }
    }
}
