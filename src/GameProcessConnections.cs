/*
 * Finds the established IPv4 TCP connections owned by processes named AION2 and returns them as
 * UTF-8 JSON. Poll collects the process IDs, sizes and fetches the owner-PID TCP table through
 * GetExtendedTcpTable, copies it into managed memory and passes it to Decode, which parses the
 * rows and filters them by owner and state. Poll runs at most once a second, and skipped or failed
 * polls return null.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Obronex.Meter;

internal sealed record GameFlow(string localIp, string remoteIp, int localPort, int remotePort);

/// <summary>Polls TCP ownership and remote locations without touching Aion 2.</summary>
internal sealed class GameProcessConnections
{
    /// <summary>
    /// Earliest TickCount64 value at which Poll may query again.
    /// </summary>
    private long next;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(
        nint table, ref uint size, bool order, uint family, int tableClass, uint reserved);

    internal static GameFlow[] Decode(ReadOnlySpan<byte> data, ISet<int> owners)
    {
        if (data.Length < sizeof(uint)) throw new InvalidDataException("Truncated TCP table");
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(data);
        // The product is computed as ulong so that a large count cannot overflow; for example, a
        // count of 2 needs 4 + 2 × 24 = 52 bytes.
        if (count > 65536 || sizeof(uint) + count * 24UL > (uint)data.Length)
        {
            throw new InvalidDataException("Invalid TCP table length");
        }

        var found = new List<GameFlow>();
        for (int index = 0; (uint)index < count; index++)
        {
            var row = data.Slice(sizeof(uint) + index * 24, 24);
            int owner = BinaryPrimitives.ReadInt32LittleEndian(row[20..]);
            // Each row is 24 bytes: state, local address, local port, remote address, remote port,
            // owning PID; state 5 is an established connection.
            if (!owners.Contains(owner) || BinaryPrimitives.ReadUInt32LittleEndian(row) != 5)
            {
                continue;
            }
            // Ports are in network byte order in the first two bytes of their field, so they are
            // read big-endian.
            int localPort = BinaryPrimitives.ReadUInt16BigEndian(row[8..]);
            int remotePort = BinaryPrimitives.ReadUInt16BigEndian(row[16..]);
            if (localPort == 0 || remotePort == 0) continue;
            string localIp = new IPAddress(row.Slice(4, 4)).ToString();
            string remoteIp = new IPAddress(row.Slice(12, 4)).ToString();
            found.Add(new GameFlow(localIp, remoteIp, localPort, remotePort));
            if (found.Count >= 4096) break;
        }
        // Distinct uses record value equality to drop repeated flows.
        return [.. found.Distinct()];
    }

    internal byte[]? Poll()
    {
        long now = Environment.TickCount64;
        if (now < next) return null;
        next = now + 1000;

        try
        {
            var owners = new HashSet<int>();
            foreach (Process process in Process.GetProcessesByName("AION2"))
            {
                using (process) owners.Add(process.Id);
            }
            if (owners.Count == 0) return "[]"u8.ToArray();

            uint size = 0;
            // A zero buffer and a size of 0 make the call report the size it needs; 122 is the
            // insufficient-buffer result, and any other answer, or a size below 4 bytes or above 8
            // MiB, gives up.
            uint probe = GetExtendedTcpTable(0, ref size, false, 2, 5, 0);
            if (probe != 122 || size < sizeof(uint) || size > 8 * 1024 * 1024)
            {
                return null;
            }
            nint table = Marshal.AllocHGlobal((int)size);
            try
            {
                uint actual = size;
                // If the table grew after the probe, the call fails instead of overrunning the
                // buffer, and this poll returns null.
                if (GetExtendedTcpTable(table, ref size, false, 2, 5, 0) != 0 || size > actual)
                {
                    return null;
                }
                var data = new byte[size];
                Marshal.Copy(table, data, 0, data.Length);
                return JsonSerializer.SerializeToUtf8Bytes(Decode(data, owners));
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            Win32Exception or InvalidDataException) { return null; }
    }
}
