using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace IxviNor;

/// <summary>
/// "Select Folder" dialog, starting in <c>initialDirectory</c> when that
/// folder exists. Returns <see langword="null"/> when the user cancels.
/// </summary>
public static class FolderPicker
{
    public static string? Pick(Window owner, string title, string initialDirectory)
    {
        OpenFolderDialog dialog = new OpenFolderDialog
        {
            Title = title,
        };
        // A missing or empty start folder is ignored and the dialog opens at its default location.
        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // Cancelling or closing the dialog yields null.
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }
}
