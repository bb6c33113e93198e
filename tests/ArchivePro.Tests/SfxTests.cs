/*
 * Checks the self-extracting executable builder. The Windows module must be embedded, and an exe
 * built by Sfx.Build from a file and a nested folder must extract both under mono, to a given
 * folder or, with no argument, to a folder named after the exe. The bare module copied from the
 * resources, with no archive in it, must exit non-zero with an error message. Mono runs each exe
 * as a child process and returns its exit code with stdout and stderr joined.
 */
using System.Diagnostics;
using Xunit;

namespace ArchivePro.Tests;

// The Windows SFX module (sfx-stub/, net48) is run under mono; .ci/run installs mono-runtime
// and libmono-system-io-compression4.0-cil.
public class SfxTests
{
    static (int code, string output) Mono(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read to its end, so neither pipe can
        // fill up and block the child; the 60-second wait then bounds a hung process.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000), "mono did not exit");
        return (p.ExitCode, output + err.Result);
    }

    [Fact]
    public void WindowsModuleIsEmbedded() => Assert.True(Sfx.WindowsAvailable);

    [Fact]
    public void WindowsSfxExtractsThePackedFiles()
    {
        string dir = TestEnv.NewDir();
        string file = Path.Combine(dir, "a.txt");
        File.WriteAllText(file, "bonjour\n");
        string folder = Path.Combine(dir, "dossier");
        Directory.CreateDirectory(Path.Combine(folder, "sous"));
        byte[] bin = new byte[70000];
        // The fixed seed makes the 70000 bytes reproducible, and they are compared byte for byte
        // after extraction.
        new Random(1).NextBytes(bin);
        File.WriteAllBytes(Path.Combine(folder, "sous", "b.bin"), bin);

        string exe = Path.Combine(dir, "paquet.exe");
        // The file and the folder are passed by path; the folder keeps its own name, so extraction
        // yields dossier/sous/b.bin beside a.txt.
        Sfx.Build(new OpCtx(), exe, false, 5, new List<string>(), new List<string> { file, folder });

        string dest = Path.Combine(dir, "cible");
        var (code, output) = Mono(exe, dest);
        Assert.True(code == 0, output);
        // The module's output must name the destination it extracted to.
        Assert.Contains(dest, output);
        Assert.Equal("bonjour\n", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal(bin, File.ReadAllBytes(Path.Combine(dest, "dossier", "sous", "b.bin")));

        // Without an argument it extracts into a folder beside the .exe named after it.
        (code, output) = Mono(exe);
        Assert.True(code == 0, output);
        Assert.Equal("bonjour\n", File.ReadAllText(Path.Combine(dir, "paquet", "a.txt")));
    }

    [Fact]
    public void ModuleWithoutPayloadFails()
    {
        string exe = Path.Combine(TestEnv.NewDir(), "vide.exe");
        // Copying the raw embedded module gives an exe with no archive packed into it.
        using (var stub = typeof(Sfx).Assembly.GetManifestResourceStream("sfx-stub.exe")!)
        using (var f = File.Create(exe)) stub.CopyTo(f);
        var (code, output) = Mono(exe, Path.Combine(Path.GetDirectoryName(exe)!, "x"));
        Assert.NotEqual(0, code);
        Assert.Contains("Aucune archive", output);
    }
}
