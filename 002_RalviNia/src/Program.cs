/*
 * Command-line entry point that checks for exactly six arguments and reads the installed version
 * from the program folder and executable name. A target version older than the installed one is
 * refused. Otherwise it builds an ActivationRequest with fixed waits and retry counts and passes
 * it to InstallLayout.Activate, together with a check for whether the program's process is running
 * and Console.WriteLine for messages. The resulting ActivationOutcome becomes the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RalviNia;

internal static class Program
{
    // RalviNia <carpeta del programa> <carpeta de la version nueva> <carpeta de versiones> <carpeta de imagenes> <ejecutable> <version>
    private static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("Uso: RalviNia <carpeta del programa> <carpeta de la version nueva> <carpeta de versiones> <carpeta de imagenes> <ejecutable> <version>");
            return 64;
        }

        string appPath = args[0];
        string executableName = args[4];
        string targetVersion = args[5];

        Version? installed = InstalledVersionCheck.ReadInstalledVersion(appPath, executableName);
        // A target older than the installed version stops here, and DowngradeRefused is returned
        // as the exit code. Every other case goes on to activation.
        if (InstalledVersionCheck.IsOlderThanInstalled(targetVersion, installed))
        {
            Console.WriteLine($"La version {targetVersion} es anterior a la instalada ({installed}); no se instala. Decision=KEEP_CURRENT");
            return (int)ActivationOutcome.DowngradeRefused;
        }

        // args[1] to args[3] follow the order of the usage line: new version folder, versions
        // folder, images folder. The waits and retry counts are fixed here and are not taken from
        // the arguments.
        var request = new ActivationRequest(
            appPath,
            args[1],
            args[2],
            args[3],
            executableName,
            AppExitWait: TimeSpan.FromSeconds(30),
            MoveAttempts: 5,
            MoveRetryDelay: TimeSpan.FromSeconds(1),
            ExecutableWait: TimeSpan.FromSeconds(5),
            ExecutableRetryDelay: TimeSpan.FromMilliseconds(250));

        // GetProcessesByName matches names without the extension, so "App.exe" is looked up as
        // "App".
        string processName = Path.GetFileNameWithoutExtension(executableName);
        ActivationOutcome outcome = InstallLayout.Activate(request, () => IsRunning(processName), Console.WriteLine);
        return (int)outcome;
    }

    private static bool IsRunning(string processName)
    {
        Process[] processes = Process.GetProcessesByName(processName);
        foreach (Process process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }
}
