/*
 * Creates a system restore point by running PowerShell's Checkpoint-Computer in an elevated
 * process, then maps the outcome to a success flag and a message.
 */
using System.Diagnostics;

namespace LanveZa.BridaLio.Services;

public static class SystemProtectionService
{
    public static async Task<(bool Success, string Message)> CreateRestorePointAsync()
    {
        try
        {
            // Within a day of the last restore point the cmdlet only warns and creates nothing;
            // -WarningAction Stop turns that warning into an error, so the exit code is not 0.
            const string command = "Checkpoint-Computer -Description 'DALNELIO Optimizer' -RestorePointType 'MODIFY_SETTINGS' -WarningAction Stop";
            // The runas verb needs UseShellExecute set to true to raise the elevation prompt, and
            // shell execution gives no redirected output, so only the exit code is read.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + command + "\"")
            { UseShellExecute = true, Verb = "runas" };
            using var process = Process.Start(psi);
            if (process == null) return (false, "Windows did not start System Protection.");
            await process.WaitForExitAsync();
            // Exit code 0 counts as success; any other code gets a single generic message.
            return process.ExitCode == 0
                ? (true, "System restore point created.")
                : (false, "Windows could not create the restore point. Check that System Protection is enabled and that the daily limit has not been reached.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This error code gets the cancelled-approval message, and any other exception returns
            // its own text.
            return (false, "Administrator approval was cancelled.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
