using System.Diagnostics;
using System.Text;

namespace TaltaVo.Services;

/// <summary>
/// The host's shell for a viewer's terminal dock: cmd.exe on Windows, /bin/sh elsewhere, with its
/// pipes redirected. Output goes to <see cref="Output"/> as it comes.
/// </summary>
internal sealed class RemoteTerminal : IDisposable
{
    readonly Process _shell;

    public event Action<string>? Output;
    public event Action? Exited;

    public RemoteTerminal()
    {
        var info = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { Arguments = "/Q" }
            : new ProcessStartInfo("/bin/sh") { Arguments = "-i" };
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
        _shell = new Process { StartInfo = info, EnableRaisingEvents = true };
        _shell.Exited += (_, _) => Exited?.Invoke();
        _shell.Start();
        Pump(_shell.StandardOutput);
        Pump(_shell.StandardError);
    }

    // Characters rather than lines, so a prompt without a newline shows at once.
    void Pump(StreamReader from) => Safe.Run(async () =>
    {
        var buf = new char[4096];
        int n;
        while ((n = await from.ReadAsync(buf).ConfigureAwait(false)) > 0)
            Output?.Invoke(new string(buf, 0, n));
    }, "terminal output");

    public void Write(string text)
    {
        // The viewer ends lines with CR LF; a Unix shell would read the CR as part of the command.
        _shell.StandardInput.Write(OperatingSystem.IsWindows() ? text : text.Replace("\r\n", "\n"));
        _shell.StandardInput.Flush();
    }

    public void Dispose()
    {
        try { if (!_shell.HasExited) _shell.Kill(entireProcessTree: true); } catch { }
        _shell.Dispose();
    }
}
