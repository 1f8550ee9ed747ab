/*
 * Applies an API update described by a pending-update JSON file. It reads the installer path and
 * versions, stops the Windows service, runs the installer silently with elevation, starts the
 * service again and shows a toast for each stage. Each outcome maps to an exit code and is
 * appended to a log beside the executable. Toasts run on their own foreground threads, so the
 * process stays alive until each open toast closes.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.Json;

namespace SchoolEasyApiUpdater;

internal class Program
{
    const string ServiceName = "PelnoNo";

    [STAThread]
    static int Main(string[] args)
    {
        var logFile = Path.Combine(
            AppContext.BaseDirectory,
            "SchoolEasyApiUpdater.log");

        // These are declared outside the try so the failure toast in the catch can show any
        // versions read before the error.
        string currentVersion = "Unknown";
        string latestVersion = "Unknown";

        try
        {
            Log(logFile, "API updater started.");

            string pendingFile =
                args.Length > 0
                    ? args[0]
                    : Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.CommonApplicationData),
                        "Bririrel",
                        "SchoolEasy",
                        "ApiUpdates",
                        "pending-api-update.txt");

            if (!File.Exists(pendingFile))
            {
                return Fail(
                    logFile,
                    2,
                    "Pending file not found.");
            }

            // The content must be JSON even though the file is named .txt. Malformed text makes
            // Deserialize throw, which ends in exit code 99, while the literal null ends in exit
            // code 4.
            var pending =
                JsonSerializer.Deserialize<ApiPendingUpdate>(
                    File.ReadAllText(pendingFile));

            // A missing or misnamed InstallerPath key leaves the empty default and also returns 4,
            // because default options match property names case-sensitively.
            if (pending == null ||
                string.IsNullOrWhiteSpace(
                    pending.InstallerPath))
            {
                return 4;
            }

            string installerPath =
                pending.InstallerPath;

            // This fallback applies only to an explicit JSON null; an absent key keeps the
            // empty-string default, so the toasts show a blank version.
            currentVersion =
                pending.CurrentVersion ?? "Unknown";

            latestVersion =
                pending.LatestVersion ?? "Unknown";

            if (!File.Exists(installerPath))
            {
                return Fail(
                    logFile,
                    3,
                    "Installer not found: " +
                    installerPath);
            }

            ToastHelper.Show(
                ApiToastType.Updating,
                currentVersion,
                latestVersion,
                "Stopping the API service and installing the latest server update.\n\nPlease do not shut down the server.");

            // The service is started again before the installer's exit code is checked, so it is
            // restarted after a failed install as well.
            StopService(logFile);

            int installExitCode =
                RunInstaller(
                    logFile,
                    installerPath);

            StartService(logFile);

            // The installer's own non-zero code and RunInstaller's 10 for a process that did not
            // start both pass through unchanged as the exit code.
            if (installExitCode != 0)
            {
                ToastHelper.Show(
                    ApiToastType.Failed,
                    currentVersion,
                    latestVersion,
                    $"The API installer failed with exit code {installExitCode}.\n\nThe service has been restarted.");

                return Fail(
                    logFile,
                    installExitCode,
                    "Installer failed.");
            }

            ToastHelper.Show(
                ApiToastType.Success,
                currentVersion,
                latestVersion,
                $"SchoolEasy API has been updated successfully from version {currentVersion} to {latestVersion}.\n\nService restarted successfully.");

            Log(logFile, "API update completed successfully.");

            return 0;
        }
        catch (Exception ex)
        {
            Log(logFile, "FATAL ERROR: " + ex);

            TryStartService(logFile);

            ToastHelper.Show(
                ApiToastType.Failed,
                currentVersion,
                latestVersion,
                "The API update failed because an unexpected error occurred.\n\nThe service restart was attempted.");

            // Exit code 99 covers any exception, such as a JSON parse error or a declined
            // elevation prompt.
            return 99;
        }
    }

    /// <summary>
    /// If the status query, the stop or the 60-second wait throws, the error is logged and sc.exe
    /// is tried instead, followed by a fixed 5-second pause.
    /// </summary>
    static void StopService(string logFile)
    {
        try
        {
            using var sc = new ServiceController(ServiceName);

            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                Log(logFile, "Service already stopped.");
                return;
            }

            Log(logFile, "Stopping service...");

            sc.Stop();

            sc.WaitForStatus(
                ServiceControllerStatus.Stopped,
                TimeSpan.FromSeconds(60));

            Log(logFile, "Service stopped.");
        }
        catch (Exception ex)
        {
            Log(logFile,
                "Service stop failed: " +
                ex.Message);

            Run(
                logFile,
                "sc.exe",
                "stop " + ServiceName);

            // sc.exe returns once the stop is requested, so this pause gives the service time to
            // stop before the installer runs.
            Thread.Sleep(5000);
        }
    }

    /// <summary>
    /// Works like StopService: the same 60-second wait and sc.exe fallback, but with no pause.
    /// </summary>
    static void StartService(string logFile)
    {
        try
        {
            using var sc = new ServiceController(ServiceName);

            if (sc.Status == ServiceControllerStatus.Running)
            {
                Log(logFile, "Service already running.");
                return;
            }

            Log(logFile, "Starting service...");

            sc.Start();

            sc.WaitForStatus(
                ServiceControllerStatus.Running,
                TimeSpan.FromSeconds(60));

            Log(logFile, "Service started.");
        }
        catch (Exception ex)
        {
            Log(logFile,
                "Service start failed: " +
                ex.Message);

            Run(
                logFile,
                "sc.exe",
                "start " + ServiceName);
        }
    }

    /// <summary>
    /// StartService catches its own errors, but the logging in its catch can still throw. This
    /// wrapper swallows that, so the failure toast and exit code 99 still follow.
    /// </summary>
    static void TryStartService(string logFile)
    {
        try
        {
            StartService(logFile);
        }
        catch
        {
        }
    }

    static int RunInstaller(
        string logFile,
        string installerPath)
    {
        Log(logFile,
            "Running installer: " +
            installerPath);

        // UseShellExecute must be true for the runas verb to request elevation.
        var p = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments =
                "/VERYSILENT " +
                "/SUPPRESSMSGBOXES " +
                "/NORESTART",
            UseShellExecute = true,
            Verb = "runas"
        };

        // Start returns null when no new process is started, which gives exit code 10; a start
        // that throws instead ends in Main's catch.
        using var proc = Process.Start(p);

        if (proc == null)
        {
            Log(logFile,
                "Installer process could not start.");

            return 10;
        }

        proc.WaitForExit();

        Log(logFile,
            "Installer exit code: " +
            proc.ExitCode);

        return proc.ExitCode;
    }

    /// <summary>
    /// Runs a command with no window and waits for it. A start error is logged and swallowed, and
    /// the command's exit code is ignored.
    /// </summary>
    static void Run(
        string logFile,
        string file,
        string args)
    {
        try
        {
            Log(logFile,
                "Running: " +
                file + " " + args);

            var p = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc =
                Process.Start(p);

            proc?.WaitForExit();
        }
        catch (Exception ex)
        {
            Log(logFile,
                "Run failed: " +
                ex.Message);
        }
    }

    /// <summary>
    /// Returns the code unchanged so callers can write return Fail(...).
    /// </summary>
    static int Fail(
        string logFile,
        int code,
        string message)
    {
        Log(logFile,
            $"FAILED [{code}]: {message}");

        return code;
    }

    /// <summary>
    /// Appends one line with a local timestamp. An I/O error here is not caught.
    /// </summary>
    static void Log(
        string logFile,
        string message)
    {
        File.AppendAllText(
            logFile,
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " +
            message +
            Environment.NewLine);
    }
}
