/*
 * Tests build small fake executables in a temporary folder and check what PrepareNextFree writes
 * and reuses, the progress it reports, and its refusal when the default port is missing or
 * repeated.
 */
using System.Buffers.Binary;

namespace MetalLauncher.Tests;

public class AdminClientFactoryTests
{
    /// <summary>
    /// Builds "MZ client" followed by each port as two little-endian bytes and "--"; Exe(3102) ends
    /// with 1E 0C and "--".
    /// </summary>
    private static byte[] Exe(params ushort[] ports)
    {
        var bytes = new List<byte>("MZ client"u8.ToArray());
        foreach (var port in ports)
        {
            var value = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(value, port);
            bytes.AddRange([.. value, .. "--"u8]);
        }
        return [.. bytes];
    }

    [Fact]
    public void A_copy_gets_its_own_port_and_is_reused_next_time()
    {
        using var dir = new TempDir();
        var exe = dir.File("d_mas_noac.exe");
        File.WriteAllBytes(exe, Exe(AdminClientFactory.DefaultUdpPort));
        var progress = new List<string>();

        var (target, notice, firstUse) = AdminClientFactory.PrepareNextFree(exe, "en-US", new SyncProgress(progress));

        Assert.Equal(Path.Combine(dir.Path, "d_mas_noac_adm1.exe"), target);
        Assert.Null(notice);
        Assert.True(firstUse);
        Assert.Equal([I18n.T("en-US", "admin_preparing", 1)], progress);
        // The copy must equal Exe(3103): only the two port bytes differ from the original.
        Assert.Equal(Exe(AdminClientFactory.DefaultUdpPort + 1), File.ReadAllBytes(target!));
        Assert.Equal([target], AdminClientFactory.Existing(exe));

        // A second call reuses the copy because it is not running, so firstUse is false and
        // nothing is written.
        Assert.Equal((target, null, false), AdminClientFactory.PrepareNextFree(exe, "en-US", null));
    }

    [Fact]
    public void An_exe_without_the_port_once_is_unsupported()
    {
        using var dir = new TempDir();
        var exe = dir.File("d_mas_noac.exe");
        // Covers both failures: no port at all, and the port occurring twice.
        foreach (var content in new[] { Exe(), Exe(AdminClientFactory.DefaultUdpPort, AdminClientFactory.DefaultUdpPort) })
        {
            File.WriteAllBytes(exe, content);
            Assert.Equal((null, I18n.T("en-US", "admin_unsupported"), false), AdminClientFactory.PrepareNextFree(exe, "en-US", null));
        }
        // A refused exe leaves no copy behind, and an empty path lists none.
        Assert.Empty(AdminClientFactory.Existing(exe));
        Assert.Empty(AdminClientFactory.Existing(""));
    }

    /// <summary>
    /// Adds each report synchronously, so the list is complete when PrepareNextFree returns, unlike
    /// Progress&lt;T&gt;, which posts reports to the captured context.
    /// </summary>
    private sealed class SyncProgress(List<string> seen) : IProgress<string>
    {
        public void Report(string value) => seen.Add(value);
    }
}
