/*
 * Wraps Win32, psapi and ntdll calls that inspect the local machine: a process's image path and
 * loaded modules, visible top-level windows, loaded kernel drivers, and, through Alvo, one opened
 * process's memory, debugger state and outside handle holders. The static helpers open and close
 * their own handle on each call and return an empty string or list when a process cannot be opened
 * or a query fails. Alvo keeps one handle from Abrir until Dispose, and each of its queries
 * returns an empty or null result while that handle is zero. QuemMeSegura reads the system-wide
 * handle table and uses the type index of Alvo's own handle to find process handles that other
 * processes hold on the game.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MetalLauncher.AntiCheat;

internal static class AntiCheatNative
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessQueryInformation = 0x0400;
    private const uint ProcessVmRead = 0x0010;
    private const uint ListModulesAll = 0x03;

    /// <summary>
    /// Process access-right bits, the same layout as the access mask recorded in
    /// DonoDeHandle.Acesso.
    /// </summary>
    public const uint AcessoCriarThread = 0x0002;
    public const uint AcessoOperarMemoria = 0x0008;
    public const uint AcessoLerMemoria = 0x0010;
    public const uint AcessoEscreverMemoria = 0x0020;
    public const uint AcessoDuplicarHandle = 0x0040;
    public const uint AcessoSuspender = 0x0800;

    private const uint MemCommit = 0x1000;
    private const uint MemImage = 0x1000000;
    private const uint MemMapped = 0x40000;
    private const uint PaginaGuarda = 0x100;
    /// <summary>
    /// Combined with PaginaGuarda below, a region counts as executable only when one of these bits
    /// is set and the guard bit is clear.
    /// </summary>
    private const uint PaginasExecutaveis = 0xF0; // EXECUTE na mascara base
    private const uint PaginaExecutarEscrever = 0x40;
    private const uint ProcessDupHandle = 0x0040;
    private const int SystemExtendedHandleInformation = 64;
    /// <summary>
    /// NTSTATUS returned when the buffer passed to NtQuerySystemInformation is too small;
    /// QuemMeSegura reacts by doubling its buffer.
    /// </summary>
    private const uint StatusInfoLengthMismatch = 0xC0000004;

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process,
        uint flags,
        StringBuilder buffer,
        ref uint size);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumDeviceDrivers([Out] IntPtr[] addresses, uint bytes, out uint needed);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetDeviceDriverBaseName(IntPtr address, StringBuilder name, uint size);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumProcessModulesEx(
        IntPtr process,
        [Out] IntPtr[] modules,
        uint bytes,
        out uint needed,
        uint filter);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetModuleFileNameEx(
        IntPtr process,
        IntPtr module,
        StringBuilder name,
        uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int GetWindowThreadProcessId(IntPtr window, out int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualQueryEx(
        IntPtr process, IntPtr address, out MemoryBasicInformation info, IntPtr length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(
        IntPtr process, IntPtr address, byte[] buffer, IntPtr count, out IntPtr read);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(IntPtr process, out bool present);

    [DllImport("ntdll.dll")]
    private static extern uint NtQuerySystemInformation(
        int informationClass, IntPtr buffer, int length, out int needed);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(
        IntPtr sourceProcess, IntPtr sourceHandle, IntPtr targetProcess, out IntPtr targetHandle,
        uint desiredAccess, bool inheritHandle, uint options);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int GetProcessId(IntPtr process);

    /// <summary>
    /// The pseudo-handle -1 stands for the calling process and needs no CloseHandle; it is the
    /// target process for DuplicateHandle.
    /// </summary>
    private static readonly IntPtr ProcessoAtual = new(-1);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        public uint Alignment1;
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
        public uint Alignment2;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemHandleEntry
    {
        /// <summary>
        /// Mirrors one entry of the extended handle table; IndiceTipo identifies the object type
        /// and is what QuemMeSegura compares.
        /// </summary>
        public IntPtr Objeto;
        public IntPtr DonoPid;
        public IntPtr Handle;
        public uint Acesso;
        public ushort IndiceRastro;
        public ushort IndiceTipo;
        public uint Atributos;
        public uint Reservado;
    }

    /// <summary>
    /// Returns "" when the process cannot be opened with limited query access or the name query
    /// fails.
    /// </summary>
    public static string ProcessPath(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
        {
            return "";
        }

        try
        {
            var buffer = new StringBuilder(4096);
            uint size = (uint)buffer.Capacity;
            // On success size is overwritten with the number of characters written, so the string
            // is cut to exactly that length.
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : "";
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    public sealed record WindowInfo(int ProcessId, string Title, string ClassName);

    /// <summary>
    /// The two StringBuilders are reused for every window the callback sees, so each is cleared
    /// before it is filled.
    /// </summary>
    public static IReadOnlyList<WindowInfo> VisibleWindows()
    {
        var found = new List<WindowInfo>();
        var title = new StringBuilder(512);
        var className = new StringBuilder(256);

        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window))
            {
                // Returning true from the callback keeps EnumWindows going; hidden windows are
                // skipped but do not stop enumeration.
                return true;
            }

            title.Clear();
            GetWindowText(window, title, title.Capacity);
            className.Clear();
            GetClassName(window, className, className.Capacity);
            GetWindowThreadProcessId(window, out int ownerProcessId);

            // Windows with neither a title nor a class name are dropped.
            if (title.Length > 0 || className.Length > 0)
            {
                found.Add(new WindowInfo(ownerProcessId, title.ToString(), className.ToString()));
            }

            return true;
        }, IntPtr.Zero);

        return found;
    }

    public static IReadOnlyList<string> LoadedDrivers()
    {
        var names = new List<string>();
        // Consulta apenas o tamanho usado antes de montar a lista.
        if (!EnumDeviceDrivers(Array.Empty<IntPtr>(), 0, out uint needed) && needed == 0)
        {
            return names;
        }

        // Sized from the first call plus 64 spare slots, in case drivers load between the two
        // calls; for example needed = 800 bytes on 64-bit gives 100 + 64 = 164 slots.
        var drivers = new IntPtr[Math.Max(1, (long)needed / IntPtr.Size) + 64];
        if (!EnumDeviceDrivers(drivers, (uint)(drivers.Length * IntPtr.Size), out needed))
        {
            return names;
        }

        // needed can exceed the buffer, so the count is clamped to the array length and later
        // entries are dropped.
        int count = Math.Min(drivers.Length, (int)((long)needed / IntPtr.Size));
        var nome = new StringBuilder(512);
        for (int i = 0; i < count; i++)
        {
            if (drivers[i] == IntPtr.Zero)
            {
                continue;
            }

            nome.Clear();
            if (GetDeviceDriverBaseName(drivers[i], nome, (uint)nome.Capacity) > 0)
            {
                names.Add(nome.ToString());
            }
        }

        return names;
    }

    /// <summary>
    /// Returns full module paths; an empty list means the process could not be opened or its
    /// modules could not be listed.
    /// </summary>
    public static IReadOnlyList<string> ProcessModules(int processId)
    {
        var modules = new List<string>();
        var handle = OpenProcess(ProcessQueryLimitedInformation | ProcessVmRead, false, processId);
        if (handle == IntPtr.Zero)
        {
            return modules;
        }

        try
        {
            // Fixed at 1024 slots; a process with more modules yields only the first 1024, because
            // count below is clamped.
            var values = new IntPtr[1024];
            if (!EnumProcessModulesEx(handle, values, (uint)(values.Length * IntPtr.Size), out uint needed, ListModulesAll))
            {
                return modules;
            }

            int count = Math.Min(values.Length, (int)((long)needed / IntPtr.Size));
            var name = new StringBuilder(4096);
            for (int i = 0; i < count; i++)
            {
                name.Clear();
                if (GetModuleFileNameEx(handle, values[i], name, (uint)name.Capacity) > 0)
                {
                    modules.Add(name.ToString());
                }
            }

            return modules;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    public sealed record RegiaoExecutavel(
        ulong Endereco, ulong Tamanho, uint Protecao, uint Tipo, byte[] Primeiros)
    {
        /// <summary>
        /// True when the PAGE_EXECUTE_READWRITE bit is set in the region's protection.
        /// </summary>
        public bool EscritaEExecucao => (Protecao & PaginaExecutarEscrever) != 0;
        public bool Mapeada => Tipo == MemMapped;
        /// <summary>
        /// Primeiros holds up to 16 leading bytes and is empty when the read failed, in which case
        /// this is false; otherwise it checks the two-byte signature that starts a PE image.
        /// </summary>
        public bool ParecePE => Primeiros.Length >= 2 && Primeiros[0] == 0x4D && Primeiros[1] == 0x5A;
    }

    public sealed record DonoDeHandle(int Pid, uint Acesso);

    public sealed class Alvo : IDisposable
    {
        private IntPtr _handle;

        private Alvo(IntPtr handle)
        {
            _handle = handle;
        }

        public bool Aberto => _handle != IntPtr.Zero;

        /// <summary>
        /// Falls back to limited query access if full query access is refused; the result may still
        /// hold a zero handle, which Aberto reports.
        /// </summary>
        public static Alvo Abrir(int processId)
        {
            var handle = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, processId);
            if (handle == IntPtr.Zero)
            {
                handle = OpenProcess(ProcessQueryLimitedInformation | ProcessVmRead, false, processId);
            }

            return new Alvo(handle);
        }

        /// <summary>
        /// Returns the bytes actually read, so a short read of 10 out of 16 gives a 10-byte copy; a
        /// failed or empty read gives an empty array.
        /// </summary>
        public byte[] Ler(ulong endereco, int tamanho)
        {
            if (!Aberto || tamanho <= 0)
            {
                return Array.Empty<byte>();
            }

            var buffer = new byte[tamanho];
            if (!ReadProcessMemory(_handle, (IntPtr)endereco, buffer, tamanho, out var lidos))
            {
                return Array.Empty<byte>();
            }

            int lidoInt = (int)lidos;
            if (lidoInt <= 0)
            {
                return Array.Empty<byte>();
            }

            return lidoInt == tamanho ? buffer : buffer[..lidoInt];
        }

        /// <summary>
        /// Walks the whole address space region by region and counts committed, executable,
        /// non-guard regions that are not backed by an image file and are at least minimoBytes
        /// long; Total counts every match, while the list keeps only the first 256, each with its
        /// first 16 bytes.
        /// </summary>
        public (int Total, IReadOnlyList<RegiaoExecutavel> Regioes) RegioesExecutaveis(ulong minimoBytes)
        {
            var regioes = new List<RegiaoExecutavel>();
            int total = 0;
            if (!Aberto)
            {
                return (0, regioes);
            }

            nint consultado = Marshal.SizeOf<MemoryBasicInformation>();
            ulong proximo = 0;
            // The 200,000 iteration cap bounds the walk even if the address never stops advancing.
            for (int i = 0; i < 200_000; i++)
            {
                // A zero return means the address is past the end of the queryable range, which
                // ends the walk normally.
                if (VirtualQueryEx(_handle, (IntPtr)proximo, out var info, consultado) == IntPtr.Zero)
                {
                    break;
                }

                ulong tamanho = (ulong)info.RegionSize;
                if (tamanho == 0)
                {
                    break;
                }

                bool exec = (info.Protect & PaginasExecutaveis) != 0
                            && (info.Protect & PaginaGuarda) == 0;
                if (info.State == MemCommit && exec
                    && info.Type != MemImage
                    && tamanho >= minimoBytes)
                {
                    total++;
                    if (regioes.Count < 256)
                    {
                        ulong endereco = (ulong)info.BaseAddress;
                        regioes.Add(new RegiaoExecutavel(endereco, tamanho, info.Protect, info.Type, Ler(endereco, 16)));
                    }
                }

                ulong inicio = (ulong)info.BaseAddress;
                // The next query starts right after this region, e.g. base 0x10000 with size
                // 0x2000 gives 0x12000; if that sum wraps or fails to move past the last query
                // address, the loop stops.
                ulong proxima = inicio + tamanho;
                if (proxima <= proximo)
                {
                    break;
                }

                proximo = proxima;
            }

            return (total, regioes);
        }

        /// <summary>
        /// null means either no open handle or a failed CheckRemoteDebuggerPresent call, as
        /// distinct from a confirmed false.
        /// </summary>
        public bool? DepuradorAnexado()
        {
            if (!Aberto)
            {
                return null;
            }

            return CheckRemoteDebuggerPresent(_handle, out bool presente) ? presente : null;
        }

        /// <summary>
        /// Returns the processes, other than this one, the game, and pids 0 to 4, that hold a
        /// process handle which resolves to jogoPid, each with the OR of the access masks of those
        /// handles; valeAPena lets the caller skip a pid before it is opened.
        /// </summary>
        public IReadOnlyList<DonoDeHandle> QuemMeSegura(int jogoPid, Func<int, bool> valeAPena)
        {
            var donos = new List<DonoDeHandle>();
            if (!Aberto)
            {
                return donos;
            }

            int minhaPid = Environment.ProcessId;
            int capacidade = 1024 * 1024;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint status;
                int usado;
                // Starts at 1 MiB and doubles while the call reports a length mismatch; once a
                // doubling passes 128 MiB the loop ends with the mismatch status, and the status
                // check below returns an empty list.
                do
                {
                    buffer = Marshal.AllocHGlobal(capacidade);
                    status = NtQuerySystemInformation(SystemExtendedHandleInformation, buffer, capacidade, out usado);
                    if (status != StatusInfoLengthMismatch)
                    {
                        break;
                    }

                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                    capacidade *= 2;
                } while (capacidade <= 128 * 1024 * 1024);

                if (status != 0)
                {
                    return donos;
                }

                // The buffer starts with two pointer-sized header fields; the first is the entry
                // count, and the entries follow after both.
                long total = Marshal.ReadIntPtr(buffer);
                if (total <= 0)
                {
                    return donos;
                }

                int entrySize = Marshal.SizeOf<SystemHandleEntry>();
                nint lista = buffer + IntPtr.Size * 2;
                // Limite do buffer de leitura (volta sem ler fora do buffer).
                if (total > (capacidade - IntPtr.Size * 2) / entrySize)
                {
                    total = (capacidade - IntPtr.Size * 2) / entrySize;
                }

                int tipoAlvo = -1;
                // Pass 1: tipo do nosso handle no alvo e candidatos (agrupa por dono).
                var candidatos = new Dictionary<int, List<(nint Handle, uint Acesso, ushort Tipo)>>();
                for (long i = 0; i < total; i++)
                {
                    var item = Marshal.PtrToStructure<SystemHandleEntry>(lista + (int)(i * entrySize));
                    int pid = (int)item.DonoPid;
                    if (pid == minhaPid)
                    {
                        // Finding Alvo's own handle in this process's entries gives the object
                        // type index for process handles; without it nothing can be matched, so
                        // the method returns empty.
                        if (item.Handle == _handle)
                        {
                            tipoAlvo = item.IndiceTipo;
                        }

                        continue;
                    }

                    if (pid <= 4 || pid == jogoPid)
                    {
                        continue;
                    }

                    if (!candidatos.TryGetValue(pid, out var itens))
                    {
                        candidatos[pid] = itens = new List<(nint, uint, ushort)>(4);
                    }

                    itens.Add((item.Handle, item.Acesso, item.IndiceTipo));
                }

                if (tipoAlvo < 0)
                {
                    return donos;
                }

                // Pass 2: um OpenProcess por pid.
                int dup = 0;
                foreach (var (pid, itens) in candidatos)
                {
                    if (dup > 20000)
                    {
                        break;
                    }

                    if (!valeAPena(pid))
                    {
                        continue;
                    }

                    var donoHandle = OpenProcess(ProcessDupHandle, false, pid);
                    if (donoHandle == IntPtr.Zero)
                    {
                        continue;
                    }

                    try
                    {
                        uint acessoEfetivo = 0;
                        foreach (var itemCandidato in itens)
                        {
                            if (itemCandidato.Tipo != tipoAlvo)
                            {
                                continue;
                            }

                            // dup counts DuplicateHandle attempts across all owners, so the work
                            // is capped near 20,000 both here and in the outer loop.
                            if (dup++ > 20000)
                            {
                                break;
                            }

                            // The copy is opened only with limited query access, which is enough
                            // for GetProcessId to name the process it refers to.
                            if (!DuplicateHandle(donoHandle, itemCandidato.Handle, ProcessoAtual, out var copia, ProcessQueryLimitedInformation, false, 0))
                            {
                                continue;
                            }

                            try
                            {
                                // Only handles whose copy resolves to the game contribute their
                                // original access mask; every copy is closed whether it matched or
                                // not.
                                if (GetProcessId(copia) == jogoPid)
                                {
                                    acessoEfetivo |= itemCandidato.Acesso;
                                }
                            }
                            finally
                            {
                                CloseHandle(copia);
                            }
                        }

                        if (acessoEfetivo != 0)
                        {
                            donos.Add(new DonoDeHandle(pid, acessoEfetivo));
                        }
                    }
                    finally
                    {
                        CloseHandle(donoHandle);
                    }
                }

                return donos;
            }
            catch (Exception ex) when (ex is OutOfMemoryException or ArgumentException)
            {
                return donos;
            }
            finally
            {
                // buffer is zeroed after each free inside the growth loop, so this frees only the
                // allocation that is still live.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// Finds the module whose file path matches ProcessPath(processId) without regard to case
        /// and returns its handle value as the base address; if no module matches, Base is 0 but
        /// the path is still returned.
        /// </summary>
        public (ulong Base, string Caminho) ModuloPrincipal(int processId)
        {
            if (!Aberto)
            {
                return (0, "");
            }

            var modulos = new IntPtr[512];
            if (!EnumProcessModulesEx(_handle, modulos, (uint)(modulos.Length * IntPtr.Size), out uint needed, ListModulesAll)
                || needed == 0)
            {
                return (0, "");
            }

            // ProcessPath opens its own handle from processId, so processId is expected to be the
            // process this Alvo holds.
            string principal = ProcessPath(processId);
            int count = Math.Min(modulos.Length, (int)((long)needed / IntPtr.Size));
            var nome = new StringBuilder(4096);
            for (int i = 0; i < count; i++)
            {
                nome.Clear();
                if (GetModuleFileNameEx(_handle, modulos[i], nome, (uint)nome.Capacity) == 0)
                {
                    continue;
                }

                string path = nome.ToString();
                if (string.Equals(path, principal, StringComparison.OrdinalIgnoreCase))
                {
                    return ((ulong)modulos[i], path);
                }
            }

            return (0, principal);
        }

        /// <summary>
        /// Safe to call more than once: the handle is zeroed after closing, and later queries see
        /// Aberto as false.
        /// </summary>
        public void Dispose()
        {
            if (_handle == IntPtr.Zero)
            {
                return;
            }

            CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
