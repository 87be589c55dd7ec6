/*
 * Holds a parameter description made of name, symbol, CLR type, size, unit and enum labels. Min
 * and Max are nullable, so an absent bound stays distinct from zero.
 */
using System.Collections.Generic;

namespace ObleRix.API.HAL
{
    public struct Parameter
    {
        public string Name { get; internal set; }
        public string Symbol { get; internal set; }
        public System.Type Type { get; internal set; }
        public int Size { get; internal set; }

        public double? Min { get; internal set; }
        public double? Max { get; internal set; }

        public string Unit { get; internal set; }

        public Dictionary<byte, string> Enum { get; internal set; }
    }
}
