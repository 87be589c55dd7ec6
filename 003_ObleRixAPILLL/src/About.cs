/*
 * Exposes the running assembly's version and a multi-line info text built from a fixed notice, an
 * article number from settings, and that version.
 */
using System;
using System.Reflection;

namespace ObleRix.API.LLL
{
    public static class About
    {
        public static Version Version 
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
        public static string Info
        {
            get
            {
                // The article number is formatted with three decimal places, then a space is
                // inserted after its third character.
                return "ObleRix API - Low Level Layer (LLL) © 2019 by Northwind Controls.\n" +
                    "Article number: " + Properties.Settings.Default.ArticleNumber.ToString("0.000").Insert(3, " ") + "\n" +
                    "Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + "\n";
            }
        }
    }
}
