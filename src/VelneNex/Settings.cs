using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelneNex;

/// <summary>What the link keeps between Revit sessions, in settings.json in the add-in's own folder.</summary>
internal sealed class Settings
{
    /// <summary>The port the bridge listens on, on 127.0.0.1 only.</summary>
    public int Port { get; set; } = 8788;

    /// <summary>What the assistant sends in the X-Pairing-Code header: made once, so a page paired once stays paired.</summary>
    public string PairingCode { get; set; } = "";

    /// <summary>The browser pages (scheme://host[:port]) the bridge answers; a request with no Origin is not a browser's.</summary>
    public List<string> Origins { get; set; } = new();

    /// <summary>
    /// The add-in's own folder in the user's application data: the settings, etabs.json and the shared-parameter
    /// file live here. TORBELIO_FOLDER moves it, so that tests and the example keep out of the user's own.
    /// </summary>
    public static string Folder
    {
        get
        {
            // An empty TORBELIO_FOLDER counts as unset, so the folder falls back to the user's
            // application data.
            string? moved = Environment.GetEnvironmentVariable("TORBELIO_FOLDER");
            string folder = !string.IsNullOrEmpty(moved)
                ? moved
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torbelio");
            // Runs on every read and does nothing when the folder exists, so a caller can write
            // into it at once.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static string FilePath => Path.Combine(Folder, "settings.json");

    public static Settings Load()
    {
        // A missing file, or JSON that reads as null, gives the defaults; JSON that does not parse
        // throws.
        var settings = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Wire.Options) ?? new Settings()
            : new Settings();
        // Drawn only when none is stored: 8 of 32 symbols (no I, O, 0 or 1) give 32^8, about 1.1
        // trillion, codes. Load does not save it.
        if (string.IsNullOrEmpty(settings.PairingCode))
            settings.PairingCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        return settings;
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Wire.Options));
}
