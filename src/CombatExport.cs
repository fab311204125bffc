/*
 * Asks the user for a save path and writes an exported combat JSON there, reporting the outcome as
 * a result value instead of throwing. The dialog and the file write can be swapped through the two
 * delegates, so the flow runs without UI or disk. Any exception from choosing or writing becomes a
 * failed result carrying its message.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Obronex.Meter;

internal static class CombatExport
{
    /// <summary>
    /// Returns the first of the two windows that is visible, or null when neither is.
    /// </summary>
    internal static Window? VisibleOwner(Window? preferred, Window? fallback) =>
        preferred?.IsVisible == true ? preferred : fallback?.IsVisible == true ? fallback : null;

    internal static CombatExportResult Save(
        string json,
        string suggestedName,
        Window? owner,
        Func<Window?, string?>? choose = null,
        Action<string, string>? write = null)
    {
        try
        {
            // With a null fallback, a hidden owner becomes null and the dialog opens unowned.
            owner = VisibleOwner(owner, null);
            string? path;
            if (choose != null) path = choose(owner);
            else
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Combat Obronex (*.json)|*.json",
                    FileName = suggestedName,
                    DefaultExt = ".json",
                    AddExtension = true,
                };
                path = (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true ? dialog.FileName : null;
            }
            // A cancelled dialog or blank path reports not saved but cancelled, and nothing is
            // written.
            if (string.IsNullOrWhiteSpace(path)) return new(false, true, "Export annulé · combat conservé.");
            (write ?? File.WriteAllText)(path, json);
            return new(true, false, "Combat exporté.");
        }
        catch (Exception error) { return new(false, false, "Export impossible : " + error.Message); }
    }
}
