/*
 * Identifies this computer to the server and keeps the device token it handed out. The hardware id
 * is a SHA-256 of the machine name, user name, processor count and architecture, so it stays the
 * same across runs; the token is a text file in the data folder.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

/// <summary>Идентификатор устройства и токен, выданный сервером.</summary>
public static class DeviceIdentity
{
    private static string TokenFile => Path.Combine(AppPaths.DataDir, "device.token");

    public static string ComputeHwid()
        => Signing.Sha256Hex(string.Join("|", Environment.MachineName, Environment.UserName,
                                         Environment.ProcessorCount, RuntimeInformation.OSArchitecture));

    public static string OsString() => RuntimeInformation.OSDescription;

    /// <summary>null when no token was stored.</summary>
    public static string? LoadToken()
    {
        try
        {
            var token = File.Exists(TokenFile) ? File.ReadAllText(TokenFile).Trim() : "";
            return token.Length > 0 ? token : null;
        }
        catch (Exception ex) { AppLog.Write("token.load", ex); return null; }
    }

    public static Task SaveTokenAsync(string token)
        => AppPaths.WriteAtomicAsync(TokenFile, Encoding.UTF8.GetBytes(token));

    public static void ClearToken() => File.Delete(TokenFile);
}
