/*
 * Reads application settings once, on the first access to Instance, into a merchant lookup table,
 * a driver mode and a driver address. The values then stay fixed for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenviNo.SyrvePOS.SmartTerminalPlugin.Properties;

namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    public sealed class Settings
    {
        private static readonly Lazy<Settings>
            _instance = new Lazy<Settings>(() => new Settings());

        public static Settings Instance => _instance.Value;

        private List<string> MerchantList { get; }

        private Dictionary<string, string> MerchantDictionary { get; }

        public string Mode { get; }

        public string Address { get; }

        private Settings()
        {
            MerchantList =
                Properties.Settings.Default.MerchantList?.Cast<string>().ToList() ?? [];


            // Only entries of the form "key|value" with exactly one bar are kept, both sides
            // trimmed, so " 12 | 34 " maps "12" to "34". A repeated key makes ToDictionary throw,
            // and that error surfaces on the first Instance read.
            MerchantDictionary = MerchantList
                .Where(item => item.Contains('|'))
                .Select(item => item.Split('|'))
                .Where(parts => parts.Length == 2)
                .ToDictionary(
                    parts => parts[0].Trim(),
                    parts => parts[1].Trim()
                );

            // Any value other than "usb", ignoring case and surrounding spaces, selects "eth".
            if (Properties.Settings.Default.Mode.ToLower().Trim() != "usb")
                Mode = "eth";
            else
                Mode = "usb";

            Address = Properties.Settings.Default.Address.Trim();
        }

        public string TryGetMerchant(string key)
        {
            if (String.IsNullOrWhiteSpace(key))
                return null;

            // The lookup key is not trimmed and is matched case-sensitively.
            return MerchantDictionary.TryGetValue(key, out var value) ? value : null;
        }
    }
}
