/*
 * Public enums name document kinds, data-type codes grouped by width and signedness, combinable
 * user levels and bus kinds, and a delegate type declares handlers that return a list of objects.
 */
using System;
using System.Collections.Generic;

namespace ObleRix.API.HAL
{
    public enum Document : byte { DeviceList, CommunicationDescription }

    public enum DataType : byte
    {
        UI_64, SI_64,
        UI_32, SI_32,
        UI_16, SI_16,
        UI_8, SI_8,
        STR_X, BF_8, ENU
    }

    /// <summary>
    /// Levels combine bitwise; All is -1, every bit set, so it contains every level.
    /// </summary>
    [Flags]
    public enum UserLevel
    {
        None = 0x00,
        Standard = 0x01,
        Maintainer = 0x02,
        Expert = 0x04,
        Admin = 0x80,
        FastLog1 = 0x100,
        FastLog2 = 0x200,
        Identifier = 0x400,
        Reserved0 = 0x1000,
        Reserved1 = 0x2000,
        Reserved2 = 0x4000,
        Reserved3 = 0x8000,
        All = (-1)
    }
    public enum BusDefinition : byte { None, CANopen }

    public delegate List<object> ParamsRequestEventHandler(object sender, ParamsRequestEventArgs args);
}
