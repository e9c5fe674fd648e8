/*
 * Moves a single file to the Recycle Bin through the shell's SHFileOperation call. Send builds one
 * delete request with undo allowed and confirmation, progress and error dialogs turned off. It
 * counts as success only if the call returns zero, the operation was not aborted, and the file no
 * longer exists.
 */
namespace Fenneza;
using System;
using System.IO;
using System.Runtime.InteropServices;

static class RecycleBin {
    private const uint Delete = 3;
    private const ushort AllowUndo = 64, NoConfirmation = 16, Silent = 4;
    private const ushort NoErrorUi = 1024, WarnBeforeDestroying = 16384;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation {
        public nint Window;
        public uint Function;
        [MarshalAs(UnmanagedType.LPWStr)] public string From;
        [MarshalAs(UnmanagedType.LPWStr)] public string To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
        public nint NameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref FileOperation operation);

    /// <summary>Sends one file to the Recycle Bin through the shell; true only when
    /// the file is gone afterwards.</summary>
    public static bool Send(string path)
    {
        // The From field holds a list of paths that ends with an empty entry, so the path needs a
        // double null at its end. Function 3 asks the shell to delete.
        FileOperation operation = new() {
            Function = Delete, From = path + "\0\0",
            Flags = AllowUndo | NoConfirmation | Silent | NoErrorUi
                | WarnBeforeDestroying };
        return SHFileOperation(ref operation) == 0
            && !operation.Aborted && !File.Exists(path);
    }
}
