/*
 * Stores the panel's settings as camel-case, indented JSON in a per-user file. Load returns null
 * when the file is missing, cannot be read, or has an unexpected schema version, and logs the
 * reason to the Rhino command line so callers fall back to defaults. Save writes a uniquely named
 * temporary file first and then moves it over the settings file, so a failed write does not leave
 * the settings file half-written.
 */
using System;
using System.IO;
using Rhino;
using System.Text.Json;

namespace CollabFabRH
{
  internal sealed class PanelSettings
  {
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      WriteIndented = true
    };

    /// <summary>
    /// The CollabFabRH folder under local application data is created only by Save, not by Load.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CollabFabRH", "panel-settings.json");

    public int SchemaVersion { get; set; } = 1;
    public string WebSocketUrl { get; set; }
    public string SessionId { get; set; }
    public string DesignerName { get; set; }
    /// <summary>
    /// These nullable properties stay null when the JSON omits them, so callers can tell a missing
    /// value from zero or false.
    /// </summary>
    public int? DesignerColorArgb { get; set; }
    public double? PreviewWidth { get; set; }
    public double? PreviewDepth { get; set; }
    public double? PreviewHeight { get; set; }
    public double? PreviewOriginX { get; set; }
    public double? PreviewOriginY { get; set; }
    public double? PreviewOriginZ { get; set; }
    public string CuroboUrl { get; set; }
    public string SecondCuroboUrl { get; set; }
    public int? SelectedRobotKey { get; set; }
    public bool? Visualize { get; set; }
    public bool? BroadcastRobotSim { get; set; }
    public bool? SelectedUseSimulatedStart { get; set; }
    public bool? OtherUseSimulatedStart { get; set; }
    public bool? ShowRemoved { get; set; }
    public double? SelectedRobotOffset { get; set; }
    public double? OtherRobotOffset { get; set; }
    public double? Start { get; set; }
    public double? CuroboScale { get; set; }
    public double? VisualScale { get; set; }

    public static PanelSettings Load()
    {
      try
      {
        if (!File.Exists(SettingsPath))
        {
          return null;
        }

        var settings = JsonSerializer.Deserialize<PanelSettings>(File.ReadAllText(SettingsPath), JsonOptions);
        // A JSON literal null deserializes to null. Both that and any version other than 1 are
        // thrown as JsonException, so the catch below logs them and returns null.
        if (settings == null || settings.SchemaVersion != 1)
        {
          throw new JsonException("Unsupported or empty panel settings.");
        }

        return settings;
      }
      catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException)
      {
        RhinoApp.WriteLine("CollabFab: Could not load panel settings; using defaults. " + exception.Message);
        return null;
      }
    }

    public void Save()
    {
      string temporaryPath = null;
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        // A new GUID on each call keeps separate saves from writing to the same temporary file.
        temporaryPath = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, JsonOptions));
        if (File.Exists(SettingsPath))
        {
          // File.Replace needs the destination to exist, so the first save uses Move instead.
          File.Replace(temporaryPath, SettingsPath, null);
        }
        else
        {
          File.Move(temporaryPath, SettingsPath);
        }
      }
      catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException || exception is ArgumentException)
      {
        RhinoApp.WriteLine("CollabFab: Could not save panel settings. " + exception.Message);
      }
      finally
      {
        // After a successful Replace or Move the temporary file is already gone, and Delete on a
        // missing file does not throw. This step therefore only removes leftovers from a failed
        // save, and its own errors are ignored.
        if (temporaryPath != null)
        {
          try
          {
            File.Delete(temporaryPath);
          }
          catch (IOException)
          {
          }
          catch (UnauthorizedAccessException)
          {
          }
        }
      }
    }
  }
}
