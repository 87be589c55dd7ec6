/*
 * Models one device command: its text, the parameters it takes, and the data records its response
 * fills. A Connection creates it, and the table keeps that connection's Send and read-timeout
 * setter. PrecompileCommand must run after Command and ControlsData are set; it parses
 * ControlsData into ParamsList. Send then writes parameter values into the bracketed symbols in
 * Command. These values come either from a ParamsRequestEvent handler or from the arguments. The
 * text goes to the owner, and CheckResponse splits the reply bytes across DataRecList in order.
 */
namespace ObleRix.API.HAL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class CommandTable
    {
        /// <summary>
        /// Calls the owner's Send, passing ResponseLength and SendsChecksum as they are at call
        /// time, so changes to DataRecList after construction still count.
        /// </summary>
        private readonly Func<string, byte[]> _SendFunction;
        private readonly Action<int> _SetReadTimeoutMs;
        /// <summary>
        /// The owner's timeout as read in the constructor; both SendWithTimeout overloads restore
        /// this value, not the one in effect just before the call.
        /// </summary>
        private readonly int _DefaultReadTimeoutMs;

        public string Command { get; internal set; }

        public string Caption { get; internal set; }

        public string ControlsData { get; internal set; }

        public string Hint { get; internal set; }

        public string Warning { get; internal set; }

        public bool SendsChecksum { get; internal set; }

        public bool SendsAcknowledge { get; internal set; }

        /// <summary>
        /// Entries follow the order of blocks in ControlsData, and both Send overloads pair values
        /// with parameters by this index.
        /// </summary>
        public List<Parameter> ParamsList { get; private set; }

        public List<DataRec> DataRecList { get; internal set; }

        /// <summary>
        /// Sum of all record sizes, e.g. records of 2 and 4 bytes give 6; an empty DataRecList
        /// gives 0.
        /// </summary>
        public int ResponseLength
        {
            get
            {
                int length = 0;

                foreach (DataRec entry in this.DataRecList)
                {
                    length += entry.Size;
                }

                return length;
            }
        }

        public event ParamsRequestEventHandler ParamsRequestEvent;

        /// <summary>
        /// Defaults to all four levels combined as flags.
        /// </summary>
        public UserLevel UserLevel { get; internal set; } = UserLevel.Standard | UserLevel.Maintainer | UserLevel.Expert | UserLevel.Admin;

        internal CommandTable(Connection owner)
        {
            this._SendFunction = (string command) =>
            {
                return owner.Send(command, ResponseLength, SendsChecksum);
            };
            this._SetReadTimeoutMs = (int timeoutMs) =>
            {
                owner.ReadTimeoutMs = timeoutMs;
            };
            this._DefaultReadTimeoutMs = owner.ReadTimeoutMs;

            this.ParamsList = new List<Parameter>();
            this.DataRecList = new List<DataRec>();
        }

        /// <summary>
        /// Handlers get a copy of ParamsList, so changes they make to the list do not touch this
        /// table. The call returns null without a subscriber. With several subscribers, the result
        /// comes from the last handler invoked.
        /// </summary>
        private List<dynamic> OnParamsRequestEvent()
        {
            List<Parameter> paramsInjection = new List<Parameter>();
            foreach (Parameter entry in this.ParamsList)
            {
                paramsInjection.Add(entry);
            }

            return this.ParamsRequestEvent?.Invoke(this, new ParamsRequestEventArgs(paramsInjection));
        }
        
        /// <summary>
        /// Parses an integer block "symbol:name[unit]:min,max" whose symbol sits in Command after a
        /// five-character prefix. For example, Command "#XL4[$A]" with block "$A:Speed[rpm]:0,100"
        /// gives Symbol "$A", Size 4, type int, Name "Speed", Unit "rpm", Min 0 and Max 100.
        /// </summary>
        private bool ParseXLAndXB(string block)
        {
            // Ignore blocks that don't qualify as integer definitions
            if (!(block.Contains("$")) || !(block.Contains(":")))
            {
                return false;
            }

            Parameter param = new Parameter();
            param.Symbol = block.Split(':').First();
            // Ignore parameters that are not used by this command
            if (!(this.Command.Contains(param.Symbol)))
            {
                return false;
            }
            // Starts five characters before the symbol's first occurrence, so with "#XL4[$A]" the
            // fragment begins at "#XL4[" and index 3 holds the size digit.
            string command = this.Command.Substring(this.Command.IndexOf(param.Symbol) - 5);
            // Ignore not supported integer-types
            if (!command.StartsWith("#XL") && !command.StartsWith("#XB") || !command.Contains("[") || !command.Contains("]"))
            {
                return false;
            }

            // A non-digit at index 3 makes int.Parse throw a FormatException.
            param.Size = int.Parse(command.Substring(3, 1));

            // Only sizes 1, 2, 4 and 8 map to signed types; any other digit throws here, and the
            // exception leaves PrecompileCommand instead of letting the other parsers try.
            switch (param.Size)
            {
                case 1:
                    param.Type = typeof(sbyte);
                    break;
                case 2:
                    param.Type = typeof(short);
                    break;
                case 4:
                    param.Type = typeof(int);
                    break;
                case 8:
                    param.Type = typeof(long);
                    break;
                default:
                    throw new FormatException("Invalid length!");
            }

            // With the symbol removed, split[0] is the name (with optional unit) and split[1], if
            // present, is the range.
            block = block.Substring(block.IndexOf(':') + 1);
            string[] split = block.Split(':');
            param.Name = split[0];
            // The unit is the text between the first '[' and the next ']', and the name keeps only
            // what precedes '['.
            if (param.Name.Contains('[') && param.Name.Contains(']'))
            {
                param.Unit = param.Name.Split('[')[1];
                param.Unit = param.Unit.Remove(param.Unit.IndexOf(']'));
                param.Name = param.Name.Split('[').First();
            }

            if (split.Length >= 2)
            {
                string[] minMax = split[1].Split(',');
                if (minMax.Length >= 2)
                {
                    // The range is used only if both ends parse, and reversed ends are swapped, so
                    // "100,0" still gives Min 0 and Max 100; otherwise Min and Max stay unset and
                    // Send does not clamp.
                    if (double.TryParse(minMax[0], out double min) && double.TryParse(minMax[1], out double max))
                    {
                        param.Min = Math.Min(min, max);
                        param.Max = Math.Max(min, max);
                    }
                }
            }

            this.ParamsList.Add(param);
            return true;
        }

        /// <summary>
        /// Parses a string block "symbol:name" for a "#XS" field; the size digit comes from the
        /// same five-character prefix, and everything after the first colon becomes the name.
        /// </summary>
        private bool ParseXS(string block)
        {
            // Ignore blocks that don't qualify as string definitions
            if (!(block.Contains("$")) || !(block.Contains(":")))
            {
                return false;
            }

            Parameter param = new Parameter();
            param.Symbol = block.Split(':').First();
            // Ignore parameters that are not used by this command
            if (!(this.Command.Contains(param.Symbol)))
            {
                return false;
            }
            string command = this.Command.Substring(this.Command.IndexOf(param.Symbol) - 5);
            // Ignore not supported string-types
            if (!command.StartsWith("#XS") || !command.Contains("[") || !command.Contains("]"))
            {
                return false;
            }

            param.Size = int.Parse(command.Substring(3, 1));

            param.Type = typeof(string);

            block = block.Substring(block.IndexOf(':') + 1);
            param.Name = block;

            this.ParamsList.Add(param);
            return true;
        }

        /// <summary>
        /// Parses an enum block with at least two colons, e.g. "$E:Mode:[0:Off,1:On]" for a "#XE"
        /// field, giving Name "Mode" and Enum {0: "Off", 1: "On"}.
        /// </summary>
        private bool ParseXE(string block)
        {
            // Ignore blocks that don't qualify as enum definitions
            if (!(block.Contains("$")) || block.Count(f => f == ':') < 2)
            {
                return false;
            }

            Parameter param = new Parameter();
            param.Symbol = block.Split(':').First();
            // Ignore parameters that are not used by this command
            if (!(this.Command.Contains(param.Symbol)))
            {
                return false;
            }
            string command = this.Command.Substring(this.Command.IndexOf(param.Symbol) - 5);
            // Ignore not supported enum-types
            if (!command.StartsWith("#XE") || !command.Contains("[") || !command.Contains("]"))
            {
                return false;
            }

            param.Size = 1;
            param.Type = typeof(byte);

            block = block.Substring(block.IndexOf(':') + 1);
            param.Name = block.Substring(0, block.IndexOf(':'));

            block = block.Substring(block.IndexOf(':') + 1);

            param.Enum = new Dictionary<byte, string>();
            // Keeps only the text between '[' and ']', so "[0:Off,1:On]" becomes "0:Off,1:On"
            // before it is split on commas.
            block = block.Remove(0, block.IndexOf('[') + 1);
            block = block.Remove(block.IndexOf(']'));
            foreach (string s in block.Split(','))
            {
                if (!(string.IsNullOrEmpty(s)))
                {
                    if (s.Contains(':'))
                    {
                        string[] range = s.Split(':');
                        // Entries whose key is not an integer are skipped; a repeated key makes
                        // Dictionary.Add throw an ArgumentException.
                        if (int.TryParse(range[0], out int key))
                        {
                            param.Enum.Add((byte)key, range[1]);
                        }
                    }
                }
            }

            this.ParamsList.Add(param);
            return true;
        }

        /// <summary>
        /// Walks DataRecList in order and gives each record the next Size bytes. With sizes 2 and
        /// 4, bytes 0–1 fill the first record and bytes 2–5 the second. A response shorter than
        /// ResponseLength throws IndexOutOfRangeException.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            if (this.DataRecList.Count > 0)
            {
                int recPointer = 0;
                for (int dataRecIndex = 0; dataRecIndex < this.DataRecList.Count; dataRecIndex++)
                {
                    List<byte> bytesList = new List<byte>();
                    for (int dataRecBytePos = 0; dataRecBytePos < this.DataRecList[dataRecIndex].Size; dataRecBytePos++)
                    {
                        bytesList.Add(response[recPointer]);
                        recPointer++;
                    }

                    this.DataRecList[dataRecIndex].Fill(bytesList.ToArray());
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds ParamsList from scratch, so repeated calls do not duplicate entries; empty
        /// ControlsData leaves the current list unchanged.
        /// </summary>
        internal void PrecompileCommand()
        {
            if (!(string.IsNullOrEmpty(this.ControlsData)))
            {
                this.ParamsList = new List<Parameter>();
                foreach (string block in this.ControlsData.Split(';'))
                {
                    // Empty and whitespace-only blocks are skipped, such as the one after a
                    // trailing ';'.
                    if (!(string.IsNullOrEmpty(block)) && !(string.IsNullOrWhiteSpace(block)))
                    {
                        // Each block is tried as integer, then string, then enum; a block none of
                        // them accepts throws.
                        if (!(ParseXLAndXB(block)) && !(ParseXS(block)) && !(ParseXE(block)))
                        {
                            throw new FormatException("Can't parse '#X' part in command.");
                        }
                    }
                }
            }
        }

        public override string ToString()
        {
            string ret = "Command " + this.Caption + " | " + this.Command;

            if (this.SendsAcknowledge)
            {
                ret += " | Sends ACK";
            }

            if (this.SendsChecksum)
            {
                ret += " | Has Checksum";
            }

            return ret;
        }
        
        /// <summary>
        /// With no parameters, Command is sent unchanged. Otherwise a subscriber must supply the
        /// values: its handler runs on a task that is waited on. The returned list is read by
        /// ParamsList index.
        /// </summary>
        public bool Send()
        {
            string command = this.Command;
            if (this.ParamsList?.Count > 0)
            {
                if (this.ParamsRequestEvent != null && this.ParamsRequestEvent.GetInvocationList().Count() > 0)
                {
                    Task<List<dynamic>> paramsListTask = new Task<List<dynamic>>(() => OnParamsRequestEvent());
                    paramsListTask.Start();
                    paramsListTask.Wait();

                    for (int paramListIndex = 0; paramListIndex < this.ParamsList.Count; paramListIndex++)
                    {
                        string param;

                        // For enum parameters the value must be a defined key, and the numeric
                        // key, not its label, is written into the command.
                        if (this.ParamsList[paramListIndex].Enum != null && this.ParamsList[paramListIndex].Enum.Count > 0)
                        {
                            int index = (int)paramsListTask.Result[paramListIndex];

                            if (!(this.ParamsList[paramListIndex].Enum.ContainsKey((byte)index)))
                            {
                                throw new Exception("Enum value doesn't exist");
                            }

                            param = index.ToString();

                        }
                        else if (this.ParamsList[paramListIndex].Type == typeof(int) || this.ParamsList[paramListIndex].Type == typeof(uint) || 
                                 this.ParamsList[paramListIndex].Type == typeof(short) || this.ParamsList[paramListIndex].Type == typeof(ushort) || 
                                 this.ParamsList[paramListIndex].Type == typeof(byte) || this.ParamsList[paramListIndex].Type == typeof(sbyte) ||
                                 this.ParamsList[paramListIndex].Type == typeof(long))
                        {
                            long index = (long)paramsListTask.Result[paramListIndex];
                            // Integer values are clamped only when both Min and Max are set; with
                            // range 0,100 a value of 150 is sent as 100.
                            if (this.ParamsList[paramListIndex].Max.HasValue && this.ParamsList[paramListIndex].Min.HasValue)
                            {
                                index = Math.Max((long)this.ParamsList[paramListIndex].Min.Value, Math.Min((long)this.ParamsList[paramListIndex].Max.Value, index));
                            }
                            param = index.ToString();
                        }
                        else
                        {
                            // Other types, such as strings, are inserted as the handler returned
                            // them.
                            param = paramsListTask.Result[paramListIndex];
                        }

                        // The symbol is replaced with its brackets, so a symbol that is a prefix of
                        // another symbol leaves that one as it is.
                        command = command.Replace("[" + this.ParamsList[paramListIndex].Symbol + "]", "[" + param + "]");
                    }
                }
                else
                {
                    throw new Exception("Event not subscribed!");
                }
            }

            // The substituted command goes through the owner, and its response is distributed to
            // the data records.
            return this.CheckResponse(this._SendFunction.Invoke(command));
        }

        /// <summary>
        /// Sets the read timeout only for this send. The default timeout is restored also when
        /// Send throws.
        /// </summary>
        public bool SendWithTimeout(int readTimeoutMs)
        {
            this._SetReadTimeoutMs(readTimeoutMs);
            try
            {
                return this.Send();
            }
            finally
            {
                // Runs after Send returns or throws, so a short timeout never stays on the owner.
                this._SetReadTimeoutMs(this._DefaultReadTimeoutMs);
            }
        }

        /// <summary>
        /// Takes values by position instead of through the event; a count mismatch returns false
        /// without sending. Unlike the parameterless Send, values are neither clamped to Min/Max
        /// nor checked against Enum.
        /// </summary>
        public bool Send(params dynamic[] list)
        {
            if (this.ParamsList.Count != list.Length)
            {
                return false;
            }

            string command = this.Command;
            for (int i = 0; i < list.Length; i++)
            {
                if (this.ParamsList[i].Type == typeof(string))
                {
                    if (list[i] is string str)
                    {
                        command = command.Replace("[" + this.ParamsList[i].Symbol + "]", "[" + str + "]");
                        continue;
                    }
                }
                // Anything that is not a string for a string parameter is converted to long, so
                // fractions are rounded by Convert.ToInt64.
                long value = Convert.ToInt64(list[i]);
                // Halves round to even, so 2.5 is sent as [2] and 3.5 as [4].
                command = command.Replace("[" + this.ParamsList[i].Symbol + "]", "[" + value.ToString() + "]");
            }

            return this.CheckResponse(this._SendFunction.Invoke(command));
        }

        /// <summary>
        /// Same timeout handling as the parameterless overload, restoring the constructor-time
        /// value even when Send throws.
        /// </summary>
        public bool SendWithTimeout(int readTimeoutMs, params dynamic[] list)
        {
            this._SetReadTimeoutMs(readTimeoutMs);
            try
            {
                return this.Send(list);
            }
            finally
            {
                this._SetReadTimeoutMs(this._DefaultReadTimeoutMs);
            }
        }
    }
}
