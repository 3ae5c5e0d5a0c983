/*
 * Builds a plain-text diagnostic report from independent sections, each returned as its own
 * string. System_ gathers data about the machine from environment values, a native memory call,
 * WMI queries, drives, processes, network adapters and registry reads. ZdarzeniaWindows filters
 * Application event log errors by a process name. Sql opens a connection, times round trips and
 * runs a fixed list of server queries. Bezpiecznie can wrap any of these so that an exception
 * becomes one error line instead of stopping the report.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Diagnostyka;

/// <summary>
/// Zbiera informacje o komputerze, systemie, sieci i serwerze SQL do jednego
/// raportu tekstowego.
/// </summary>
public static class ZbieraczInformacji
{
    /// <summary>
    /// Native call that fills the struct below. It returns false on failure, and System_ then
    /// leaves the RAM line out.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    /// <summary>
    /// Field order and sizes follow the native MEMORYSTATUSEX layout, so Sequential layout is
    /// needed for the call to read it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        /// <summary>
        /// The native function requires this to be set to the struct size before the call. System_
        /// sets it from Marshal.SizeOf.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Runs one section builder. Any exception becomes a single line with the label, exception type
    /// and message, so the remaining sections can still be collected.
    /// </summary>
    public static string Bezpiecznie(string nazwa, Func<string> zbierz)
    {
        try { return zbierz(); }
        catch (Exception ex) { return $"[{nazwa}] BLAD: {ex.GetType().Name}: {ex.Message}\n"; }
    }

    /// <summary>
    /// Divides by 1024³ and keeps one decimal, so 17179869184 bytes becomes "16.0 GB". The decimal
    /// separator follows the current culture.
    /// </summary>
    private static string Gb(double bajty) => $"{bajty / (1024.0 * 1024 * 1024):0.0} GB";

    public static string System_()
    {
        var sb = new StringBuilder();
        sb.AppendLine("== SYSTEM ==");
        sb.AppendLine($"Komputer: {Environment.MachineName}; uzytkownik: {Environment.UserDomainName}\\{Environment.UserName}");
        sb.AppendLine($"System: {RuntimeInformation.OSDescription} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit), architektura procesu: {RuntimeInformation.ProcessArchitecture}");
        sb.AppendLine($".NET: {RuntimeInformation.FrameworkDescription}; jezyk systemu: {CultureInfo.CurrentCulture.Name}; strefa: {TimeZoneInfo.Local.Id}");
        // TickCount64 is milliseconds since system start, printed as days.hours:minutes. For
        // example, 90061000 ms gives "1.01:01".
        sb.AppendLine($"Czas pracy systemu: {TimeSpan.FromMilliseconds(Environment.TickCount64):d\\.hh\\:mm}; teraz: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Sesja uslug terminalowych: {(SystemInformation_IsRemote() ? "tak (pulpit zdalny)" : "nie")}");

        // If GlobalMemoryStatusEx fails, no RAM line is written and the report continues.
        var mem = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (GlobalMemoryStatusEx(ref mem))
            sb.AppendLine($"RAM: razem {Gb(mem.ullTotalPhys)}, wolne {Gb(mem.ullAvailPhys)}, obciazenie pamieci {mem.dwMemoryLoad}%");

        sb.AppendLine(Wmi("Procesor", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, LoadPercentage FROM Win32_Processor"));
        sb.AppendLine(Wmi("Komputer", "SELECT Manufacturer, Model, HypervisorPresent, Domain, PartOfDomain FROM Win32_ComputerSystem"));
        sb.AppendLine(Wmi("BIOS", "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"));
        sb.AppendLine($"Wirtualizacja (ocena): {OcenaWirtualizacji()}");

        sb.AppendLine("Dyski stale:");
        foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
            sb.AppendLine($"  {d.Name} {d.DriveFormat}: razem {Gb(d.TotalSize)}, wolne {Gb(d.AvailableFreeSpace)} ({100.0 * d.AvailableFreeSpace / d.TotalSize:0}%)");

        sb.AppendLine("Najwieksze procesy (pamiec):");
        // Processes whose working set can't be read count as 0 and sort last. The value is read
        // again for display, so it can differ from the one used for sorting.
        foreach (var p in Process.GetProcesses().OrderByDescending(p => SafeWs(p)).Take(10))
            sb.AppendLine($"  {p.ProcessName} (PID {p.Id}): {SafeWs(p) / 1048576} MB");

        sb.AppendLine("Karty sieciowe (aktywne):");
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            sb.AppendLine($"  {n.Name} ({n.NetworkInterfaceType}), predkosc {n.Speed / 1000000} Mb/s");

        sb.AppendLine("Zainstalowane srodowiska .NET (x64):");
        foreach (var l in RuntimeNet()) sb.AppendLine("  " + l);

        sb.AppendLine("Programy InsERT / nexo (z listy zainstalowanych):");
        foreach (var l in ProgramyInsert()) sb.AppendLine("  " + l);
        return sb.ToString();
    }

    private static long SafeWs(Process p) { try { return p.WorkingSet64; } catch { return 0; } }
    /// <summary>
    /// True only when SESSIONNAME starts with "RDP" (case-insensitive). An unset variable or a
    /// console session gives false.
    /// </summary>
    private static bool SystemInformation_IsRemote()
    {
        var s = Environment.GetEnvironmentVariable("SESSIONNAME");
        return s != null && s.StartsWith("RDP", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes one line per WMI result object, as "label: Name=Value; ...". If nothing is returned
    /// the result is an empty string. Any exception becomes an error line carrying the label.
    /// </summary>
    private static string Wmi(string etykieta, string zapytanie)
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(zapytanie);
            var sb = new StringBuilder();
            foreach (var o in s.Get())
                sb.AppendLine($"{etykieta}: {string.Join("; ", o.Properties.Cast<System.Management.PropertyData>().Select(p => $"{p.Name}={p.Value}"))}");
            // TrimEnd drops the last newline, because the caller adds its own with AppendLine.
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex) { return $"{etykieta}: BLAD WMI ({ex.GetType().Name}: {ex.Message})"; }
    }

    /// <summary>
    /// Uses only the first Win32_ComputerSystem object. A query error or an empty result gives
    /// "nieustalone".
    /// </summary>
    private static string OcenaWirtualizacji()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT Manufacturer, Model, HypervisorPresent FROM Win32_ComputerSystem");
            foreach (var o in s.Get())
            {
                var txt = $"{o["Manufacturer"]} {o["Model"]}";
                // Case-insensitive substring match on manufacturer plus model. For example,
                // "VMware, Inc. VMware7,1" matches "vmware" and is reported as a virtual machine.
                var znany = new[] { "vmware", "virtual", "kvm", "qemu", "xen", "hyper-v", "parallels", "proxmox" }.FirstOrDefault(w => txt.Contains(w, StringComparison.OrdinalIgnoreCase));
                // HypervisorPresent is shown only when no known name matched.
                return znany != null ? $"maszyna wirtualna ({txt.Trim()})" : $"prawdopodobnie sprzet fizyczny ({txt.Trim()}; hypervisor: {o["HypervisorPresent"]})";
            }
        }
        catch { }
        return "nieustalone";
    }

    private static IEnumerable<string> ProgramyInsert()
    {
        var wynik = new List<string>();
        // Reads both the 64-bit and 32-bit registry views, because programs installed as 32-bit
        // are listed only in the 32-bit view.
        foreach (RegistryView widok in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, widok);
            using var klucz = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (klucz == null) continue;
            foreach (var podklucz in klucz.GetSubKeyNames())
            {
                using var p = klucz.OpenSubKey(podklucz);
                // Subkeys that can't be opened, or that have no string DisplayName, are skipped.
                if (p?.GetValue("DisplayName") is not string nazwa) continue;
                // Case-insensitive substring match, so any SQL Server component also appears in
                // the list.
                if (new[] { "insert", "subiekt", "nexo", "gratyfikant", "rewizor", "sello", "sql server" }.Any(s => nazwa.Contains(s, StringComparison.OrdinalIgnoreCase)))
                    wynik.Add($"{nazwa} {p.GetValue("DisplayVersion")}");
            }
        }
        // Distinct removes entries with the same name and version found in both views; the rest
        // are sorted alphabetically.
        return wynik.Distinct().OrderBy(x => x);
    }

    /// <summary>Błędy z dziennika zdarzeń Windows dotyczące procesu programu (ostatnie 14 dni).</summary>
    public static string ZdarzeniaWindows(string nazwaProcesu)
    {
        var sb = new StringBuilder("== BLEDY W DZIENNIKU ZDARZEN WINDOWS (Application, ostatnie 14 dni, dotyczace programu) ==\n");
        // Level 1 and 2 are Critical and Error. 1209600000 ms is 14 × 86400000, which is 14 days.
        var zapytanie = new EventLogQuery("Application", PathType.LogName, "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 1209600000]]]");
        // Nothing here catches exceptions, so a log that can't be read propagates to the caller,
        // for example to Bezpiecznie.
        using var reader = new EventLogReader(zapytanie);
        var licznik = 0;
        // Only entries that match are counted toward the cap of 40. Non-matching entries are read
        // through to the end of the log; once the cap is reached no further entry is read.
        for (var rec = reader.ReadEvent(); rec != null; rec = licznik < 40 ? reader.ReadEvent() : null)
        {
            using (rec)
            {
                string opis;
                // If formatting throws or returns null, the text stays empty, so the entry never
                // matches and is skipped.
                try { opis = rec.FormatDescription() ?? ""; } catch { opis = ""; }
                if (!opis.Contains(nazwaProcesu, StringComparison.OrdinalIgnoreCase)) continue;
                sb.AppendLine($"[{rec.TimeCreated:yyyy-MM-dd HH:mm:ss}] {rec.ProviderName} (ID {rec.Id})");
                // Drops carriage returns and indents each continuation line by two spaces under
                // its header line.
                sb.AppendLine("  " + opis.Replace("\r", "").Replace("\n", "\n  "));
                licznik++;
            }
        }
        if (licznik == 0) sb.AppendLine("(brak wpisow)");
        return sb.ToString();
    }

    public static string Sql(PolaczenieMssql pol)
    {
        var sb = new StringBuilder("== SERWER SQL ==\n");
        // When the connection isn't configured, the section ends here and no connection is
        // attempted.
        if (!pol.JestUzupelnione) return sb.AppendLine("Polaczenie z baza nie jest skonfigurowane.").ToString();
        sb.AppendLine($"Serwer: {pol.Serwer}; baza: {pol.Baza}; logowanie: {(pol.AutentykacjaWindows ? "Windows" : "SQL " + pol.Login)}");
        sb.AppendLine($"Serwer na tym samym komputerze: {(CzyLokalny(pol.Serwer) ? "tak" : "nie")}");

        // Opening the connection isn't wrapped in try, so a connection failure ends the whole
        // section with an exception.
        using var cn = new SqlConnection(pol.ZbudujParametry().ConnectionString);
        var sw = Stopwatch.StartNew();
        cn.Open();
        sb.AppendLine($"Polaczenie otwarte w {sw.ElapsedMilliseconds} ms");
        // opóźnienie sieci: 10 prostych zapytań
        var czasy = new List<double>();
        // Ten sequential SELECT 1 round trips, each timed separately. Their min, average and max
        // are a rough measure of network and server latency.
        for (var i = 0; i < 10; i++) { var s2 = Stopwatch.StartNew(); Skalar(cn, "SELECT 1"); czasy.Add(s2.Elapsed.TotalMilliseconds); }
        sb.AppendLine($"SELECT 1 x10: min {czasy.Min():0.0} / srednio {czasy.Average():0.0} / max {czasy.Max():0.0} ms");

        // Each Zbierz appends into the same sb using the open cn, so these calls must stay between
        // Open and return. A failing query writes only its own error line, and the next query
        // still runs.
        Zbierz("Wersja", "SELECT @@VERSION AS Wersja", 200);
        Zbierz("Instancja", "SELECT SERVERPROPERTY('MachineName') AS Komputer, SERVERPROPERTY('ServerName') AS Serwer, SERVERPROPERTY('ProductVersion') AS Wersja, SERVERPROPERTY('ProductLevel') AS Poziom, SERVERPROPERTY('ProductUpdateLevel') AS Aktualizacja, SERVERPROPERTY('Edition') AS Edycja, SERVERPROPERTY('IsClustered') AS Klaster, SERVERPROPERTY('Collation') AS Collation", 200);
        Zbierz("Zasoby widziane przez SQL (typ maszyny, CPU, pamiec)", "SELECT cpu_count AS Procesory, hyperthread_ratio AS HT, physical_memory_kb/1024 AS PamiecMB, committed_kb/1024 AS ZatwierdzonaMB, virtual_machine_type_desc AS TypMaszyny, sqlserver_start_time AS StartSQL FROM sys.dm_os_sys_info", 200);
        Zbierz("Pamiec systemu widziana przez SQL", "SELECT total_physical_memory_kb/1024 AS RazemMB, available_physical_memory_kb/1024 AS WolneMB, system_memory_state_desc AS Stan FROM sys.dm_os_sys_memory", 200);
        Zbierz("System hosta", "SELECT host_platform, host_distribution, host_release FROM sys.dm_os_host_info", 200);
        Zbierz("Konfiguracja istotna dla wydajnosci", "SELECT name AS Nazwa, value_in_use AS Wartosc FROM sys.configurations WHERE name IN ('max server memory (MB)','min server memory (MB)','max degree of parallelism','cost threshold for parallelism','optimize for ad hoc workloads','remote query timeout (s)')", 200);
        Zbierz("Bazy (nazwa, stan, tryb, poziom zgodnosci, rozmiar MB)", "SELECT d.name AS Baza, d.state_desc AS Stan, d.recovery_model_desc AS Tryb, d.compatibility_level AS Zgodnosc, CAST(SUM(f.size)*8.0/1024 AS bigint) AS RozmiarMB FROM sys.databases d LEFT JOIN sys.master_files f ON f.database_id = d.database_id GROUP BY d.name, d.state_desc, d.recovery_model_desc, d.compatibility_level ORDER BY d.name", 200);
        // Rows are limited to 40 here, while the other queries allow 200.
        Zbierz("Sesje uzytkownikow wg programu", "SELECT ISNULL(program_name,'') AS Program, COUNT(*) AS Sesji FROM sys.dm_exec_sessions WHERE is_user_process = 1 GROUP BY program_name ORDER BY COUNT(*) DESC", 40);
        Zbierz("Uprawnienia konta (istotne dla demo/licencji i tabel pomocniczych)", "SELECT SUSER_SNAME() AS Konto, IS_SRVROLEMEMBER('sysadmin') AS Sysadmin, HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CREATE TABLE') AS CreateTable, DB_NAME() AS BiezacaBaza", 200);
        return sb.ToString();

        // Runs one scalar command. The latency loop ignores the result and only measures the time.
        object? Skalar(SqlConnection c, string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; return cmd.ExecuteScalar(); }

        bool CzyLokalny(string serwer)
        {
            // Removes the port after a comma and the instance after a backslash. For example,
            // "SRV\INST,1433" becomes "SRV". The aliases are matched exactly, while the machine
            // name is matched case-insensitively.
            var host = serwer.Split(',')[0].Split('\\')[0].Trim();
            return host is "." or "(local)" or "localhost" or "127.0.0.1" || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        void Zbierz(string tytul, string sql, int limit = 200)
        {
            sb.AppendLine();
            sb.AppendLine($"-- {tytul}");
            try
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = sql;
                // Each diagnostic query may run for up to 30 seconds.
                cmd.CommandTimeout = 30;
                using var r = cmd.ExecuteReader();
                var licznik = 0;
                // licznik is compared before it is incremented, so exactly limit rows are written.
                // With limit 40, the 41st successful Read sees 40 < 40 as false and the loop
                // stops.
                while (r.Read() && licznik++ < limit)
                {
                    var linia = new List<string>();
                    for (var i = 0; i < r.FieldCount; i++)
                        linia.Add($"{r.GetName(i)}={(r.IsDBNull(i) ? "NULL" : r.GetValue(i))}");
                    sb.AppendLine("  " + string.Join("; ", linia));
                }
            }
            catch (Exception ex) { sb.AppendLine($"  BLAD: {ex.Message.Split('\n')[0]}"); }
        }
    }

    /// <summary>
    /// A lazy iterator, so the registry is read only when enumeration starts. If the sharedhost
    /// Path value is missing, it falls back to Program Files\dotnet.
    /// </summary>
    private static IEnumerable<string> RuntimeNet()
    {
        using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var klucz = hk.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedhost");
        var sciezka = klucz?.GetValue("Path") as string ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");
        foreach (var rodzina in new[] { "Microsoft.WindowsDesktop.App", "Microsoft.AspNetCore.App", "Microsoft.NETCore.App" })
        {
            var katalog = Path.Combine(sciezka, "shared", rodzina);
            // Lists the version subfolders of each shared framework family in sorted order, or
            // prints "brak" with the path that was checked.
            yield return Directory.Exists(katalog) ? $"{rodzina}: {string.Join(", ", Directory.GetDirectories(katalog).Select(Path.GetFileName).OrderBy(x => x))}" : $"{rodzina}: brak ({katalog})";
        }
    }
}
