namespace Zalretec.SequenceDownUploader.HW.API
{
    /// <summary>
    /// Library for All Constant Enumerations
    /// </summary>
    public class Enumerations
    {
        /// <summary>
        ///  App State of ObleRix based driver
        /// </summary>
        public enum EnAppState
        {
            /// <summary>
            /// Values are the raw app-state codes a drive reports; PingDeviceWithAppStateReturn
            /// parses the drive's reply into this enum, so a code missing here maps to Unknown.
            /// </summary>
            WaitSupply = 0,    //0
            Init_Enc = 0x01,   //1
            Init_Drv = 0x02,   //2
            Test = 0x0F,       //15
            Run = 0x10,        //16
            RUN_SPS = 0x15,    //21
            Homing_Init = 0x20,   // 32
	        HomingMove1 = 0x21,   // 33
	        HomingDelay = 0x22,   // 34
	        HomingMove2 = 0x23,   // 35

            Error = 0x80,
            /// <summary>
            /// Never reported by a drive; returned locally when the ping fails or gets no reply.
            /// </summary>
            Offline = 200,     //0xC8  offline MCU in boot or error loop
            /// <summary>
            /// Returned locally when the drive's reply does not parse into a member of this enum.
            /// </summary>
            Unknown = 0xC9     //   Unknown State (should never happen)
        }

        /// <summary>
        /// Zero means success and every failure is negative, so a caller can test for a result
        /// below zero.
        /// </summary>
        public enum ReturnCodes
        {
            NoError = 0,                    // No Error
            UnknownError = -1,              // An unknown error has encountered!
            FileNotFound = -2,              // Sequence-file not found
            UnreachablePort = -5,           // COM-Port on selected device not reachable
            InvalidArguments = -6,          // Some or all given arguments in the selected command are invalid
            CommunicationError = -7,        // No response of device to input
            NoAccessToCOMPort = -8,         // COM-Port (or RS485-Port) already blocked by another system
            CorruptedFile = -9,             // File broken
            // Special Function Error Return Codes:
            WritingFailed = -20,            // Writing of a sequence failed
            DeletingFailed = -21,           // Deleting of a sequence failed
            VerifyingFailed = -22           // Verifying a sequence failed (written data are not the same as recorded data)
        }
      

    }
}
