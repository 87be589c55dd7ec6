/*
 * Exposes version and info strings for this assembly and for the LLL assembly it builds on,
 * reading versions from assembly metadata at each access.
 */
namespace ObleRix.API.HAL
{
    using System;
    using System.Reflection;

    public static class About
    {
        public static Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public static Version LLL_Version => ObleRix.API.LLL.About.Version;

        /// <summary>
        /// The article number setting is formatted with three decimals and a space is inserted
        /// after the third character, so a value of 123.456 appears as "123 .456".
        /// </summary>
        public static string Info => $"ObleRix API - Hardware Abstraction Layer (HAL) © 2019 by Zalretec AG.\n" +
                                         $"Article number: {API.HAL.Properties.Settings.Default.ArticleNumber.ToString("0.000").Insert(3, " ")}\n" +
                                                     $"Version: {Assembly.GetExecutingAssembly().GetName().Version}\n" +
                                                    $"Used LLL: {Assembly.GetAssembly(typeof(API.LLL.About)).GetName().Version}";

        public static string LLL_Info => ObleRix.API.LLL.About.Info;
    }
}
