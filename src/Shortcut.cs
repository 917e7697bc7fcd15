/*
 * Writes and reads .lnk files through the shell link COM object, using IShellLinkW for its fields
 * and IPersistFile to save or load the file. Save lets every failure propagate, while ReadTarget
 * turns COM, IO, access and argument failures into null. Both release the COM object in a finally
 * block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenreLio.Launcher;

/// <summary>
/// Writes and reads Windows shortcut (.lnk) files through the shell's link object.
/// </summary>
public static class Shortcut
{
    /// <summary>
    /// Sets target, working directory, description, and an icon taken from the target's first icon,
    /// then writes the link to path.
    /// </summary>
    public static void Save(string path, string target, string workingDirectory, string description)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetWorkingDirectory(workingDirectory);
            link.SetDescription(description);
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
        }
        finally
        {
            // Releases the runtime wrapper at once instead of waiting for garbage collection.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>The command a shortcut points at, or null when it cannot be read as one.</summary>
    public static string? ReadTarget(string path)
    {
        // Starts as null, so the finally block releases only an object that was created.
        IShellLinkW? link = null;
        try
        {
            link = (IShellLinkW)new ShellLink();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path, 0);
            var buffer = new StringBuilder(1024);
            // The builder's capacity of 1024 is passed as the buffer size; flags 0 ask for the
            // plain path, and an empty result gives null.
            link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
            return buffer.Length > 0 ? buffer.ToString() : null;
        }
        catch (Exception error) when (error is COMException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
        finally
        {
            if (link is not null)
                Marshal.FinalReleaseComObject(link);
        }
    }

    // IShellLinkW, in the order of its vtable.

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        /// <summary>
        /// Members this class never calls must still be declared, so that SetIconLocation and
        /// SetPath land on their own slots.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
