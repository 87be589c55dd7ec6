/*
 * Carries a parameter list through an event; the list reference passed in is stored as given.
 */
using System;
using System.Collections.Generic;

namespace ObleRix.API.HAL
{
    public class ParamsRequestEventArgs : EventArgs
    {
        public List<Parameter> ParameterList { get; }

        public ParamsRequestEventArgs(List<Parameter> paramsList)
        {
            ParameterList = paramsList;
        }
    }
}
