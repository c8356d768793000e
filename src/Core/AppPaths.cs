using System.IO;

namespace GarviRia.Operator.Core;

/// <summary>Where the program is installed and keeps its files.</summary>
public static class AppPaths
{
    /// <summary>The folder the program runs from (res/, Resources/, ffmpeg.exe and dll/ are looked up under it).</summary>
    public static string InstallDirectory { get; } = AppContext.BaseDirectory;

    /// <summary>%LOCALAPPDATA%\GarviRia\Operator, created on first use.</summary>
    public static string DataDirectory
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarviRia", "Operator");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
