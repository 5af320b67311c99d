using System;
using System.Diagnostics;

namespace MiroVio;

/// <summary>
/// This computer's access ID, and the remote engine program run by its command line from the
/// path in AppConfig.MiroVioPath.
/// </summary>
public static class DeviceHelper
{
    /// <summary>Creates and saves a 9-digit ID on first use, then always returns the saved one.</summary>
    public static string GetOrCreateDeviceId(AppConfig cfg)
    {
        if (string.IsNullOrEmpty(cfg.DeviceId))
        {
            cfg.DeviceId = new Random().Next(100_000_000, 1_000_000_000).ToString();
            AppConfig.Save(cfg);
        }
        return cfg.DeviceId;
    }

    /// <summary>The engine's own ID, or null when the engine is absent or prints nothing.</summary>
    public static string? GetMiroVioId()
    {
        using var p = Run(null, "--get-id", true);
        if (p == null) return null;
        var id = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return id.Length > 0 ? id : null;
    }

    /// <summary>Runs the installer (null: the engine program itself) silently and waits for it.</summary>
    public static void InstallMiroVioSilent(string? installer)
    {
        using var p = Run(installer, "--silent-install", false);
        p?.WaitForExit();
    }

    /// <summary>True when the engine's service started and its ID can be read.</summary>
    public static bool StartMiroVio()
    {
        using var p = Run(null, "--service", false);
        return p != null && GetMiroVioId() != null;
    }

    public static void LaunchMiroVioSession(string remoteId)
        => Run(null, $"--connect {remoteId}", false)?.Dispose();

    /// <summary>Null when the program cannot be started.</summary>
    private static Process? Run(string? program, string args, bool readOutput)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(program ?? AppConfig.Load().MiroVioPath, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = readOutput
            });
        }
        catch (Exception)
        {
            return null;
        }
    }
}
