using System.Diagnostics;
using System.IO;
using System.Text;

namespace DalsaLix.Services;

/// <summary>
/// Icon files by icon path id (a record's Icon_Path_ID), from the game client's icon set in the
/// icon/ folder beside the executable: path_data.csv maps each id to its icon file.
/// </summary>
public class IconPathService
{
    public static readonly string IconFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon");

    private readonly Lazy<Dictionary<int, string>> _fileNames = new(() => ReadPathData(Path.Combine(IconFolder, "path_data.csv")));

    /// <summary>
    /// The absolute path of the icon's PNG under data/png/ beside the executable, or null when the
    /// id is unknown or that PNG is missing.
    /// </summary>
    public string? GetIconPath(int iconPathId)
    {
        if (!_fileNames.Value.TryGetValue(iconPathId, out var fileName))
            return null;
        var pngPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "png", Path.ChangeExtension(fileName, ".png"));
        return File.Exists(pngPath) ? pngPath : null;
    }

    /// <summary>The client's GBK text (code page 936).</summary>
    public static Encoding Gbk
    {
        get
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(936);
        }
    }

    /// <summary>The part after the last folder separator, either '\' or '/'.</summary>
    public static string FileNameOf(string path) => path.Trim().Trim('"').Split('\\', '/').Last();

    /// <summary>
    /// Lines "id,icon file path"; lines whose first column is not a number (a header) are
    /// skipped. Gives icon path id -> icon file name; empty when the file is missing.
    /// </summary>
    public static Dictionary<int, string> ReadPathData(string csvPath)
    {
        var result = new Dictionary<int, string>();
        try
        {
            if (!File.Exists(csvPath)) return result;
            foreach (var line in File.ReadAllLines(csvPath, Gbk))
            {
                var columns = line.Split(',', 2);
                if (columns.Length == 2 && int.TryParse(columns[0].Trim().Trim('"'), out int id))
                    result[id] = FileNameOf(columns[1]);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[IconPath] Cannot read {csvPath}: {ex.Message}");
        }
        return result;
    }
}
