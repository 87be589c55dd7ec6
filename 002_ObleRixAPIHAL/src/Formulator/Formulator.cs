using System;

namespace Zalretec.Formulator.Logic
{
    public static class Formulator
    {
        /// <summary>
        /// Evaluates an arithmetic formula in x, the raw value, e.g. "(x-400)/2". A null or empty
        /// formula returns the value unchanged.
        /// </summary>
        public static double ApplyFormula(long value, string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return value;
            }

            // An expression column computes the formula from the column x of the same row.
            var table = new System.Data.DataTable();
            table.Columns.Add("x", typeof(double));
            table.Columns.Add("result", typeof(double), formula);
            var row = table.Rows.Add(value);

            return Convert.ToDouble(row["result"]);
        }
    }
}
