using System.Runtime.InteropServices;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// Finds child processes (by executable name, or all of them) through a Toolhelp snapshot of all
/// processes.
/// </summary>
internal static class KcrProcessTree
{
    private const uint Th32csSnapProcess = 0x00000002;
    private static readonly nint InvalidHandle = -1;

    public static uint? FindDirectChild(uint parentProcessId, string executableName)
    {
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == InvalidHandle)
        {
            return null;
        }
        try
        {
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var found = Process32First(snapshot, ref entry); found; found = Process32Next(snapshot, ref entry))
            {
                if (entry.ParentProcessId == parentProcessId &&
                    string.Equals(entry.ExeFile, executableName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.ProcessId;
                }
            }
            return null;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    public static HashSet<uint> FindDirectChildren(uint parentProcessId)
    {
        var children = new HashSet<uint>();
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == InvalidHandle)
        {
            return children;
        }
        try
        {
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var found = Process32First(snapshot, ref entry); found; found = Process32Next(snapshot, ref entry))
            {
                if (entry.ParentProcessId == parentProcessId)
                {
                    children.Add(entry.ProcessId);
                }
            }
            return children;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll")]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
