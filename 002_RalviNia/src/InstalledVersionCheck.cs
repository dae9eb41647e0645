/*
 * Finds the installed build and says whether a target build is lower than it. The version comes
 * from the version field of the installer's JSON marker and falls back to the executable's file
 * version. Parse pads missing components with zeros so the two compare consistently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace RalviNia;

// Decide whether installing a build would replace a higher build that is already installed.
internal static class InstalledVersionCheck
{
    // Written by the installer itself; it records the build that is installed.
    private const string MarkerFile = "installer-channel.json";

    /// <summary>
    /// Any failure, or neither source yielding a version, gives null.
    /// </summary>
    public static Version? ReadInstalledVersion(string appDirectory, string executableName)
    {
        try
        {
            return ReadRecordedVersion(Path.Combine(appDirectory, MarkerFile))
                   ?? ReadExecutableVersion(Path.Combine(appDirectory, executableName));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static Version? ReadExecutableVersion(string executablePath)
    {
        if (!File.Exists(executablePath))
        {
            return null;
        }

        // Uses the FileVersion string of the file's version resource, which Parse must accept.
        return Parse(FileVersionInfo.GetVersionInfo(executablePath).FileVersion);
    }

    private static Version? ReadRecordedVersion(string markerPath)
    {
        try
        {
            if (!File.Exists(markerPath))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(markerPath));
            // Only a string "version" property on a JSON object counts; a number or any other
            // shape gives null, as do unreadable files and invalid JSON.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("version", out var value)
                   && value.ValueKind == JsonValueKind.String
                ? Parse(value.GetString())
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool IsOlderThanInstalled(string targetVersion, Version? installedVersion)
    {
        var target = Parse(targetVersion);
        // An unparsable target or an unknown installed version never counts as older, so it does
        // not block installing.
        return target is not null && installedVersion is not null && target < installedVersion;
    }

    internal static Version? Parse(string? text)
    {
        if (!Version.TryParse(text?.Trim(), out var value))
        {
            return null;
        }

        // Version allows a bare "1.2", but it would then sort below "1.2.0".
        return new Version(value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision));
    }
}
