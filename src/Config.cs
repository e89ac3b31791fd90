/*
 * Holds the user's settings as plain properties with defaults, and reads and writes them as an
 * ini-style text file in the per-user application data folder. Only properties that have a setter
 * and carry DocAttribute take part. Load matches each Name = value line to one of them by name,
 * converts the text with the invariant culture, then clamps the numbers into range. Save writes
 * each one back under its Doc text as a comment. Load creates the file when it is missing, so the
 * first run leaves an editable copy holding every default.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Media;

namespace Quickdraw
{
    /// <summary>Marks a setting as user-facing, and documents it in the settings file.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class DocAttribute : Attribute
    {
        public DocAttribute(string text) { Text = text; }
        public string Text { get; }
    }

    /// <remarks>
    /// User settings, kept in an "ini" style file: one <c>Name = value</c> per line, each
    /// setting preceded by its description as a comment.
    /// </remarks>
    internal sealed class Settings
    {
        [Doc("Highlight colour of the selected slice, e.g. #F2509E or #4FC3F7")]
        public string AccentColor { get; set; } = "#F2509E";
        [Doc("Background blur strength, 0 to 60 (0 = no blur)")]
        public double BlurRadius { get; set; } = 14;
        [Doc("How much the background is darkened, 0 to 0.9")]
        public double DimOpacity { get; set; } = 0.38;

        /// <summary>
        /// Alt+Tab held at least this long (ms) shows the wheel. Released sooner, it just
        /// switches windows. At zero the wheel shows straight away.
        /// </summary>
        [Doc("A quick Alt+Tab released faster than this (ms) switches without showing the wheel")]
        public int ShowDelayMs { get; set; } = 90;
        [Doc("The wheel always has at least this many slots (empty ones are dimmed), 3 to 12")]
        public int MinSlices { get; set; } = 8;
        [Doc("More windows than this are split into pages, up to 16")]
        public int MaxSlices { get; set; } = 10;
        [Doc("Show the key hints box (top left): true / false")]
        public bool ShowHints { get; set; } = true;
        [Doc("Show the app stats box (top right): true / false")]
        public bool ShowInfoPanel { get; set; } = true;
        [Doc("Show a live preview of the selected window: true / false")]
        public bool LivePreview { get; set; } = true;
        [Doc("Pick slices by pushing the mouse toward them. The pointer jumps to the wheel's centre (a dead zone), like a thumbstick: true / false")]
        public bool MouseSelect { get; set; } = true;
        [Doc("Which monitor shows the wheel: cursor, foreground or primary")]
        public string Monitor { get; set; } = "cursor";

        /// <summary>
        /// Parses AccentColor with the WPF colour converter, and any text it rejects falls back to
        /// the same colour as the default "#F2509E". Having no setter and no Doc, this property is
        /// never read from or written to the file.
        /// </summary>
        public Color Accent
        {
            get
            {
                try { return (Color)ColorConverter.ConvertFromString(AccentColor); }
                catch { return Color.FromRgb(0xF2, 0x50, 0x9E); }
            }
        }

        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quickdraw");
        public static string FilePath => Path.Combine(Folder, "settings.ini");

        /// <summary>
        /// The set of file-backed settings: a property counts only if it is writable and has
        /// DocAttribute, which keeps Accent and the static Folder and FilePath out.
        /// </summary>
        static PropertyInfo[] Props() => Array.FindAll(typeof(Settings).GetProperties(),
            p => p.CanWrite && p.GetCustomAttribute<DocAttribute>() != null);

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        // Blank lines, comments starting with ; or #, and [section] headers are
                        // skipped.
                        if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                        int eq = line.IndexOf('=');
                        // eq is -1 when the line has no '=' and 0 when the key is empty, and both
                        // are skipped. Only the first '=' splits the line, so a value may itself
                        // contain '='.
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string val = line.Substring(eq + 1).Trim();
                        // unknown keys (left over from another version) are simply ignored
                        var p = Array.Find(Props(), x =>
                            string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase));
                        if (p == null) continue;
                        // The text is converted to the property's type with the invariant culture,
                        // so 0.38 needs a dot whatever the system locale, and a bool accepts true
                        // or false in any letter case. A value that fails to convert is logged,
                        // and the default stays.
                        try { p.SetValue(s, Convert.ChangeType(val, p.PropertyType,
                                            CultureInfo.InvariantCulture)); }
                        catch { Log.Info("settings: ignored bad value for " + key + ": " + val); }
                    }
            }
            catch (Exception e) { Log.Error(e); }
            // Runs after reading, even when reading threw, so out-of-range values from the file
            // are pulled back before anything uses them.
            s.Clamp();
            // If the file exists but could not be read, it is left as it is rather than
            // overwritten with defaults.
            if (!File.Exists(FilePath)) s.Save();   // leave a documented file behind to edit
            return s;
        }

        /// <summary>Writes every setting, each with its description above it.</summary>
        public void Save()
        {
            try
            {
                // Creates the Quickdraw folder on first save. A failure anywhere in here is logged
                // rather than thrown.
                Directory.CreateDirectory(Folder);
                var sb = new StringBuilder();
                sb.AppendLine("; Quickdraw settings. Edit, save, then pick \"Reload settings\" from the tray icon menu.");
                sb.AppendLine("; Delete this file to go back to the defaults.");
                foreach (var p in Props())
                {
                    sb.AppendLine();
                    sb.AppendLine("; " + p.GetCustomAttribute<DocAttribute>().Text);
                    object v = p.GetValue(this);
                    // Bools are written in lowercase because Convert.ToString would give True.
                    // Numbers use the invariant culture so Load can parse them back on any locale.
                    string text = v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                    sb.AppendLine(p.Name + " = " + text);
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Log.Error(e); }
        }

        void Clamp()
        {
            BlurRadius = Util.Clamp(BlurRadius, 0, 60);
            DimOpacity = Util.Clamp(DimOpacity, 0, 0.9);
            ShowDelayMs = Util.Clamp(ShowDelayMs, 0, 1000);
            MinSlices = Util.Clamp(MinSlices, 3, 12);
            // MaxSlices is clamped after MinSlices and never below it: MinSlices = 20 with
            // MaxSlices = 5 become 12 and 12.
            MaxSlices = Util.Clamp(MaxSlices, MinSlices, 16);
        }
    }
}
