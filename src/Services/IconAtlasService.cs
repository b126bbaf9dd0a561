using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalsaLix.Services;

/// <summary>
/// Item icons cut from the game client's icon atlas in the icon/ folder beside the executable:
/// iconlist.dds is the atlas image, iconlist.txt gives the icon width, height, rows and columns on
/// its first lines and then one icon file name per line in atlas order, and path_data.csv maps
/// icon path ids to icon files. Missing or unreadable files give no icons.
/// </summary>
public class IconAtlasService
{
    private static IconAtlasService? _instance;
    private static readonly object _lock = new();

    public static IconAtlasService Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new IconAtlasService();
                }
            }
            return _instance;
        }
    }

    private readonly Dictionary<int, string> _fileNames;
    private readonly Dictionary<string, int> _atlasIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, BitmapSource?> _icons = new();
    private List<(int IconPathId, string FileName, BitmapSource Icon)>? _allEntries;
    private BitmapSource? _atlas;
    private int _iconWidth, _iconHeight, _columns;

    private IconAtlasService()
    {
        _fileNames = IconPathService.ReadPathData(Path.Combine(IconPathService.IconFolder, "path_data.csv"));
        try
        {
            LoadAtlas();
        }
        catch (Exception ex)
        {
            _atlas = null;
            Debug.WriteLine($"[IconAtlas] Cannot load the icon atlas: {ex.Message}");
        }
    }

    private void LoadAtlas()
    {
        var listPath = Path.Combine(IconPathService.IconFolder, "iconlist.txt");
        var ddsPath = Path.Combine(IconPathService.IconFolder, "iconlist.dds");
        if (!File.Exists(listPath) || !File.Exists(ddsPath)) return;

        var lines = File.ReadAllLines(listPath, IconPathService.Gbk).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        _iconWidth = int.Parse(lines[0].Trim());
        _iconHeight = int.Parse(lines[1].Trim());
        _columns = int.Parse(lines[3].Trim());
        for (int i = 4; i < lines.Count; i++)
            _atlasIndex.TryAdd(IconPathService.FileNameOf(lines[i]), i - 4);

        using var image = Pfim.Pfim.FromFile(ddsPath);
        PixelFormat? format = image.Format switch
        {
            Pfim.ImageFormat.Rgba32 => PixelFormats.Bgra32,
            Pfim.ImageFormat.Rgb24 => PixelFormats.Bgr24,
            Pfim.ImageFormat.Rgb8 => PixelFormats.Gray8,
            Pfim.ImageFormat.R5g6b5 => PixelFormats.Bgr565,
            Pfim.ImageFormat.R5g5b5 => PixelFormats.Bgr555,
            _ => null
        };
        if (format == null)
        {
            Debug.WriteLine($"[IconAtlas] Unsupported atlas format {image.Format}");
            return;
        }
        var atlas = BitmapSource.Create(image.Width, image.Height, 96, 96, format.Value, null, image.Data, image.Stride);
        atlas.Freeze();
        _atlas = atlas;
    }

    /// <summary>The icon of an icon path id, or null when the id or its icon is unknown.</summary>
    public BitmapSource? GetIconByIconPathId(int iconPathId)
    {
        lock (_icons)
        {
            if (!_icons.TryGetValue(iconPathId, out var icon))
            {
                icon = _fileNames.TryGetValue(iconPathId, out var fileName) ? Crop(fileName) : null;
                _icons[iconPathId] = icon;
            }
            return icon;
        }
    }

    /// <summary>Every icon path id whose icon is in the atlas; empty when the files are missing.</summary>
    public List<(int IconPathId, string FileName, BitmapSource Icon)> GetAllIconEntries()
    {
        if (_allEntries == null)
        {
            var entries = new List<(int IconPathId, string FileName, BitmapSource Icon)>();
            foreach (var (id, fileName) in _fileNames.OrderBy(e => e.Key))
            {
                var icon = GetIconByIconPathId(id);
                if (icon != null)
                    entries.Add((id, fileName, icon));
            }
            _allEntries = entries;
        }
        return _allEntries;
    }

    private BitmapSource? Crop(string fileName)
    {
        if (_atlas == null || !_atlasIndex.TryGetValue(fileName, out int index))
            return null;
        int x = (index % _columns) * _iconWidth;
        int y = (index / _columns) * _iconHeight;
        if (x + _iconWidth > _atlas.PixelWidth || y + _iconHeight > _atlas.PixelHeight)
            return null;
        var icon = new CroppedBitmap(_atlas, new Int32Rect(x, y, _iconWidth, _iconHeight));
        icon.Freeze();
        return icon;
    }
}
