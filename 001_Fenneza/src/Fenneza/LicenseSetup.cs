/*
 * Builds the license store from this machine's identity, a build-time feature date, a two-place
 * trial record, an optional revoked-keys text file and an activation client. The machine identity
 * comes from a chain of fallbacks: the SMBIOS system UUID read through a Win32 call, then the
 * Windows MachineGuid registry value, then an ID saved in the support folder, and last the machine
 * name. The trial start and last-seen times are kept both in the current user's registry and in a
 * file, and the combined record resolves the two copies by taking the earlier start and the later
 * sighting.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using Fenneza.Licensing;
using Microsoft.Win32;

namespace Fenneza;

internal static partial class LicenseSetup
{
    /// <summary>
    /// Called twice by FirmwareUuid: once with an empty buffer to learn the size, then again to
    /// fill a buffer of that size.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[] buffer, uint size);

    /// <summary>
    /// Each input is gathered once here and handed to the LicenseStore constructor, so anything
    /// that changes later, such as the revoked file, is not picked up until Open runs again.
    /// </summary>
    public static LicenseStore Open()
    {
        var revokedPath = Path.Combine(AppContext.BaseDirectory, "revoked-licenses.txt");
        var support = AppPaths.Support;
        var machine = LicenseStore.MachineOf(HardwareId());
        var name = Environment.MachineName;
        var featureDate = FeatureDate();
        var trial = new TrialBoth(new TrialRegistry(), new TrialFile(Path.Combine(AppPaths.Support, "trial-started.txt")));
        // A missing revoked-licenses file is passed on as an empty string rather than null.
        var revoked = File.Exists(revokedPath) ? File.ReadAllText(revokedPath) : "";
        var server = new ActivationServer(Http);
        // A version of 3.2 gives 3; a missing version or a major of 0 falls back to 1.
        var major = Assembly.GetExecutingAssembly().GetName().Version?.Major;
        return new LicenseStore(support, machine, name, featureDate, trial, revoked, server, null, major is > 0 ? major.Value : 1);
    }

    /// <summary>
    /// Tries each identity source in turn and returns the first non-empty one, so the same machine
    /// keeps the same ID across runs as long as an earlier source stays readable.
    /// </summary>
    private static string HardwareId()
    {
        if (FirmwareUuid() is { } firmware) return firmware;
        try
        {
            // The 64-bit view is asked for so that a 32-bit process reads the same MachineGuid as
            // a 64-bit one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string { Length: > 0 } guid) return guid;
        }
        catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException) { }
        // When neither firmware nor registry gives an ID, a random one is made once and saved, and
        // later runs read that saved value back.
        var path = Path.Combine(AppPaths.Support, "machine-id.txt");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } saved) return saved;
            Directory.CreateDirectory(AppPaths.Support);
            var id = Guid.NewGuid().ToString("D").ToUpperInvariant();
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        { return Environment.MachineName; }
    }

    /// <summary>
    /// The board's system UUID from the SMBIOS table (type 1, System Information), as Windows writes
    /// it; null when the firmware gives none or only zeros/ones.
    /// </summary>
    private static string? FirmwareUuid()
    {
        const uint Rsmb = 0x52534D42; // 'RSMB'
        // With an empty buffer and a size of 0, the call returns the number of bytes needed, and 0
        // means no table is available.
        var size = GetSystemFirmwareTable(Rsmb, 0, [], 0);
        if (size == 0) return null;
        var table = new byte[size];
        // The second read must fill exactly the size reported, and at least 8 bytes are needed for
        // the header that comes before the structures.
        if (GetSystemFirmwareTable(Rsmb, 0, table, size) != size || size < 8) return null;
        // The length field at offset 4 counts the structure bytes after the 8-byte header; capping
        // it by the buffer length keeps a bad length from reading past the array.
        var end = Math.Min(table.Length, 8 + (int)BitConverter.ToUInt32(table, 4)); // the header: 4 bytes, then the length
        for (var at = 8; at + 4 <= end;)
        {
            int type = table[at], length = table[at + 1];
            // Each structure header is 4 bytes (type, length, handle), so a shorter length means
            // the table cannot be walked further.
            if (length < 4) return null;
            // The UUID sits at offset 8 for 16 bytes, ending at offset 0x17, and the checks make
            // sure both the declared length and the table actually reach that far.
            if (type == 1 && length >= 0x19 && at + 0x18 <= end)
            {
                var uuid = table.AsSpan(at + 8, 16);
                // A UUID of all 0x00 or all 0xFF bytes carries no identity, so it is treated as
                // absent.
                if (uuid.IndexOfAnyExcept((byte)0) < 0 || uuid.IndexOfAnyExcept((byte)0xFF) < 0) return null;
                // The Guid span constructor reads the first three fields little-endian, and the
                // result is upper-cased so the text form stays stable.
                return new Guid(uuid).ToString("D").ToUpperInvariant();
            }
            // Type 127 marks the end of the table.
            if (type == 127) return null;
            // the strings after the structure end with two zero bytes
            var next = at + length;
            while (next + 1 < end && (table[next] != 0 || table[next + 1] != 0)) next++;
            // For a structure at 8 with length 0x1B, the scan starts at 35 and stops on the first
            // pair of zero bytes; the next structure starts two bytes after that pair.
            at = next + 2;
        }
        return null;
    }

    /// <summary>
    /// Reads a yyyy-MM-dd metadata value stamped into the assembly; if it is missing or in another
    /// format, TrialDays.Earliest is returned instead.
    /// </summary>
    private static DateTimeOffset FeatureDate()
    {
        var value = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "FennezaFeatureDate")?.Value;
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return TrialDays.Earliest;
        // The date is taken as midnight at a fixed +09:00 offset, not in the machine's local zone.
        return new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(9));
    }

    /// <summary>
    /// One client is shared by every activation server this class creates.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Keeps the trial start and last-seen times as Unix seconds under a current-user registry key,
    /// and treats registry access errors as "no record".
    /// </summary>
    private sealed class TrialRegistry : ITrialRecord
    {
        /// <summary>
        /// Returns the stored start if it parses; otherwise it stores the given time and returns
        /// it, so the first call fixes the start.
        /// </summary>
        public DateTimeOffset Started(DateTimeOffset now)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Fenneza");
                if (key.GetValue("TrialStarted") is string text && TrialDays.Seconds(text) is { } seconds)
                    return DateTimeOffset.FromUnixTimeSeconds(seconds);
                key.SetValue("TrialStarted", now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException) { }
            // Also reached when the registry cannot be written, in which case the given time is
            // returned without being recorded.
            return now;
        }

        /// <summary>
        /// Overwrites the start unconditionally, unlike Started, which never replaces a readable
        /// value.
        /// </summary>
        public void Restart(DateTimeOffset start)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Fenneza");
                key.SetValue("TrialStarted", start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException) { }
        }

        public DateTimeOffset? Seen()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Fenneza");
                return key?.GetValue("TrialSeen") is string text && TrialDays.Seconds(text) is { } seconds
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                    : null;
            }
            catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException)
            { return null; }
        }

        /// <summary>
        /// Only moves the seen time forward: a time at or before the stored one is ignored.
        /// </summary>
        public void See(DateTimeOffset time)
        {
            if (Seen() is { } seen && seen >= time) return;
            Correct(time);
        }

        /// <summary>
        /// Writes the seen time even when it is earlier than the stored one, which See never does.
        /// </summary>
        public void Correct(DateTimeOffset time)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Fenneza");
                key.SetValue("TrialSeen", time.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException) { }
        }

        /// <summary>
        /// Reads the start without creating it, so it returns null when no trial has begun.
        /// </summary>
        public DateTimeOffset? Existing()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Fenneza");
                return key?.GetValue("TrialStarted") is string text && TrialDays.Seconds(text) is { } seconds
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                    : null;
            }
            catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException)
            { return null; }
        }
    }

    /// <summary>
    /// Joins two trial records so that wiping either one does not reset the trial.
    /// </summary>
    private sealed class TrialBoth : ITrialRecord
    {
        private readonly ITrialRecord first;
        private readonly ITrialRecord second;

        public TrialBoth(ITrialRecord first, ITrialRecord second)
        {
            this.first = first;
            this.second = second;
        }

        public DateTimeOffset Started(DateTimeOffset now)
        {
            // The second record is given the first one's result as its "now", so a missing copy is
            // filled with the first copy's start: if the registry holds T and the file is empty,
            // the file gets T and T is returned.
            var a = first.Started(now);
            var b = second.Started(a);
            return a < b ? a : b;
        }

        public void Restart(DateTimeOffset start)
        {
            first.Restart(start);
            second.Restart(start);
        }

        /// <summary>
        /// LINQ's Max over nullable values skips nulls, so this gives the later of the two
        /// sightings, or null when neither has one.
        /// </summary>
        public DateTimeOffset? Seen() => new[] { first.Seen(), second.Seen() }.Max();

        public void See(DateTimeOffset time)
        {
            first.See(time);
            second.See(time);
        }

        public void Correct(DateTimeOffset time)
        {
            first.Correct(time);
            second.Correct(time);
        }

        /// <summary>
        /// Gives the earlier recorded start, or null when neither copy holds one, since Min over an
        /// empty nullable sequence returns null.
        /// </summary>
        public DateTimeOffset? Existing() => new[] { first.Existing(), second.Existing() }.Where(d => d.HasValue).Min();
    }
}
