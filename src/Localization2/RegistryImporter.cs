/*
 * Writes up to ten numbered slots of registry values, a string and a DWord per slot, under a key
 * in the current user's hive, and can optionally blank slots that have no entry.
 */
using App.Controls;
using Localization;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable IDISP004, IDISP002, IDISP001, IDISP006, CS8618, CS8603, CS1998, CA2208, CA1416, CA1806, CA1860, CA1860, CA1873, CA5394, CS4014, CS0612, CS4014, CA2211, CA5394, CS8765, CS4012, WMC2005, CA1806, CA1806, CA1806, CA5394, CS8622, CS8604, CS8767, CS8765, CS0067, CS8622, CS8625, CS8629, CS0219, CS0169, CS0168, CS0108, CS0465, CA2201, CA2000, CA1822, CA5394, CS8618, CA1416, CS8625, CS8602, CS8767, CS8625, CS8602, CA1852, CS8073, CS8629, CS0168, CS8624, CS8600, CS8625, CS8604, CA1512, CS0169, CS8604, CS8603, CA1416, CS8600, CS8602, CS8603, CA1416, CS8767, CS8618, CS8765, CA1861, CS8765, CS8765, CS8765, CS8765
namespace Localization2
{
    internal sealed class RegistryImporter {
        public const string ImportValuesKeyPath = "Software\\FinalWire\\AIDA64\\ImportValues";

        public void WriteImportValues(IReadOnlyList<LookupOptions> values, bool clearMissing = false)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.vN(), true) ?? throw new InvalidOperationException(StringTable.bFc());
            foreach (LookupOptions value in values) {
                // Only slots 1 to 10 are written; other indexes are skipped silently, and a
                // repeated index leaves the later entry's values.
                if (value.Index >= 1 && value.Index <= 10) {
                    key.SetValue($"{StringTable.bFD()}{value.Index}", value.StringValue, RegistryValueKind.String);
                    key.SetValue($"{StringTable.bFd()}{value.Index}", value.NumericValue, RegistryValueKind.DWord);
                }
            }
            if (!clearMissing) {
                return;
            }
            // For example, with clearMissing set, entries for 2 and 5 leave slots 1, 3, 4 and 6 to
            // 10 reset to an empty string and 0.
            for (int index = 1; index <= 10; index++) {
                if (!values.Any((LookupOptions v) => v.Index == index)) {
                    key.SetValue($"{StringTable.bFD()}{index}", string.Empty, RegistryValueKind.String);
                    key.SetValue($"{StringTable.bFd()}{index}", 0, RegistryValueKind.DWord);
                }
            }
        }
    }
}
