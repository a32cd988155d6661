using System.Diagnostics;

namespace Dradazo.Agent.Core;

public static class LinuxUsbDiscovery
{
    /// <summary>
    /// A queue name that appears twice is kept once, and names are sorted ordinally, so "b", "A",
    /// "b" becomes "A", "b".
    /// </summary>
    public static string[] Parse(string output) => Devices(output).Select(device => device.Name)
        .Distinct(StringComparer.Ordinal)
        .Order(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// The USB queues of lpstat -v output, each with its device URI.
    /// </summary>
    public static (string Name, string Uri)[] Devices(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.Trim())
        .Where(line => line.StartsWith("device for ", StringComparison.Ordinal))
        .Select(line => line[11..].Split(": ", 2, StringSplitOptions.None))
        .Where(parts => parts.Length == 2 && parts[0].Length > 0 &&
            (parts[1].StartsWith("usb://", StringComparison.OrdinalIgnoreCase) ||
             parts[1].StartsWith("hp:/usb/", StringComparison.OrdinalIgnoreCase)))
        .Select(parts => (parts[0], parts[1]))
        .ToArray();

    public static async Task<string[]> DiscoverAsync(CancellationToken token) => Parse(await QueryAsync(token));

    /// <summary>
    /// Runs lpstat -v against the local CUPS and returns what it printed.
    /// </summary>
    public static async Task<string> QueryAsync(CancellationToken token)
    {
        var startInfo = new ProcessStartInfo("lpstat")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-h");
        startInfo.ArgumentList.Add("localhost:631");
        startInfo.ArgumentList.Add("-v");
        // The C locale keeps lpstat's output in the untranslated "device for " form that Devices
        // matches.
        startInfo.Environment["LC_ALL"] = "C";
        startInfo.Environment["LANG"] = "C";

        using var commandToken = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Caps the whole run at 20 seconds; the caller's token can still cancel it sooner.
        commandToken.CancelAfter(TimeSpan.FromSeconds(20));
        Process process;
        try
        {
            process = Process.Start(startInfo) ??
                throw new InvalidOperationException("Não foi possível iniciar a consulta ao CUPS.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Raised when the executable cannot be launched, such as when lpstat is not on the
            // PATH.
            throw new InvalidOperationException(
                "Não foi possível executar lpstat. Verifique se as ferramentas cliente do CUPS estão instaladas.",
                exception);
        }

        using (process)
        {
            // Both streams are read at the same time before waiting, so a full pipe cannot stall
            // the child process.
            var output = process.StandardOutput.ReadToEndAsync(commandToken.Token);
            var error = process.StandardError.ReadToEndAsync(commandToken.Token);
            try
            {
                await process.WaitForExitAsync(commandToken.Token);
                var outputText = await output;
                var errorText = await error;
                // A non-zero exit is reported with the trimmed stderr text appended to the
                // message.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(
                        "Falha ao consultar o CUPS local. Verifique o serviço de impressão e o cadastro da impressora. " +
                        errorText.Trim());
                return outputText;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Only the internal timeout becomes a TimeoutException; cancellation by the caller
                // propagates unchanged.
                throw new TimeoutException("O CUPS não respondeu em 20 segundos.");
            }
            finally
            {
                // On any early exit, the whole process tree is killed and both pending reads are
                // awaited before disposal, with their cancellations ignored.
                if (!process.HasExited)
                    process.Kill(true);
                try { await Task.WhenAll(output, error); }
                catch (OperationCanceledException) { }
            }
        }
    }
}
