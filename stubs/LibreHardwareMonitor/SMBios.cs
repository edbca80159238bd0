// Stand-in for LibreHardwareMonitorLib (the package registry here does not serve it): the memory modules
// listed in the firmware's SMBIOS table (type 17 structures), read from /sys/firmware/dmi/tables/DMI.

using System.Buffers.Binary;
using System.Text;

namespace LibreHardwareMonitor.Hardware;

/// <summary>Memory technologies; any other SMBIOS code is Unknown.</summary>
public enum MemoryType
{
    Unknown,
    DDR,
    DDR2,
    DDR3,
    DDR4,
    DDR5,
    LPDDR3,
    LPDDR4,
    LPDDR5,
}

/// <summary>One memory slot from the SMBIOS table; Size is 0 for an empty slot.</summary>
public sealed class MemoryDevice
{
    internal MemoryDevice(string manufacturerName, string partNumber, uint size, MemoryType type, ushort configuredSpeed)
    {
        ManufacturerName = manufacturerName;
        PartNumber = partNumber;
        Size = size;
        Type = type;
        ConfiguredSpeed = configuredSpeed;
    }

    public string ManufacturerName { get; }
    public string PartNumber { get; }

    /// <summary>In MiB.</summary>
    public uint Size { get; }

    public MemoryType Type { get; }

    /// <summary>In MT/s; 0 when not reported.</summary>
    public ushort ConfiguredSpeed { get; }
}

/// <summary>The firmware's SMBIOS table; empty where the table cannot be read.</summary>
public sealed class SMBios
{
    private const string TablePath = "/sys/firmware/dmi/tables/DMI";

    internal SMBios()
    {
        List<MemoryDevice> devices = [];
        try
        {
            byte[] table = File.ReadAllBytes(TablePath);
            int at = 0;
            while (at + 4 <= table.Length)
            {
                byte type = table[at];
                byte length = table[at + 1];
                if (length < 4 || at + length > table.Length)
                {
                    break;
                }
                // The strings follow the formatted area, each ending in a zero byte; an extra zero ends the set.
                List<string> strings = [];
                int end = at + length;
                while (end < table.Length && table[end] != 0)
                {
                    int stop = Array.IndexOf(table, (byte)0, end);
                    stop = stop < 0 ? table.Length : stop;
                    strings.Add(Encoding.ASCII.GetString(table, end, stop - end));
                    end = stop + 1;
                }
                if (type == 17 && length >= 0x1B)
                {
                    devices.Add(ReadMemoryDevice(table, at, length, strings));
                }
                if (type == 127)
                {
                    break;  // end-of-table structure
                }
                at = strings.Count == 0 ? end + 2 : end + 1;
            }
        }
        catch
        {
            // No readable table: the modules found so far, usually none.
        }
        MemoryDevices = devices;
    }

    public IReadOnlyList<MemoryDevice> MemoryDevices { get; }

    private static MemoryDevice ReadMemoryDevice(byte[] table, int at, int length, List<string> strings)
    {
        string Text(int offset) => table[at + offset] is > 0 and var index && index <= strings.Count ? strings[index - 1] : string.Empty;
        ushort Word(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at + offset));

        // 0 is an empty slot and 0xFFFF unknown; bit 15 means KiB; 0x7FFF points to the extended size in MiB.
        ushort raw = Word(0x0C);
        uint size = raw is 0 or 0xFFFF ? 0
            : raw == 0x7FFF ? (length >= 0x20 ? BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(at + 0x1C)) & 0x7FFFFFFF : 0)
            : (raw & 0x8000) != 0 ? (raw & 0x7FFFu) / 1024
            : raw;
        MemoryType type = table[at + 0x12] switch
        {
            0x12 => MemoryType.DDR,
            0x13 => MemoryType.DDR2,
            0x18 => MemoryType.DDR3,
            0x1A => MemoryType.DDR4,
            0x1D => MemoryType.LPDDR3,
            0x1E => MemoryType.LPDDR4,
            0x22 => MemoryType.DDR5,
            0x23 => MemoryType.LPDDR5,
            _ => MemoryType.Unknown,
        };
        // 0xFFFF means the speed sits in a 32-bit extended field, too large for this ushort, so it is left unreported.
        ushort speed = length >= 0x22 && Word(0x20) != 0xFFFF ? Word(0x20) : (ushort)0;
        return new MemoryDevice(Text(0x17), Text(0x1A), size, type, speed);
    }
}
