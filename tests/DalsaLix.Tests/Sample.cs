/*
 * Copies the config that the API server serves into a fresh temp folder and writes a version 7
 * elements.data beside it from fixed row arrays. The same arrays serve the tests as expected
 * values, so any change here must match the config's field types and sizes.
 */
using System.Text;

namespace DalsaLix.Tests;

/// <summary>
/// Writes the sample: the plain-text config that the stand-in API server serves
/// (stubs/ApiServer/files/configs/JD_v7.cfg) and a matching elements.data (version 7), each in
/// a fresh folder.
/// </summary>
public static class Sample
{
    public const int Version = 7;
    public static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "files", "configs", "JD_v7.cfg");

    /// <summary>
    /// Each item row is ID, Name, icon ID, price, an 8-byte long, a float and four raw bytes. The
    /// long 5_000_000_000 needs more than 32 bits.
    /// </summary>
    public static readonly object[][] Items =
    {
        new object[] { 1001, "Iron Sword", 11, 500, 5_000_000_000L, 1.5f, new byte[] { 1, 2, 3, 4 } },
        new object[] { 1002, "Healing Potion", 12, 20, 42L, 0.25f, new byte[] { 0xA, 0xB, 0xC, 0xD } },
        new object[] { 1003, "Dragon Scale", 13, 99999, -7L, 3.75f, new byte[] { 9, 8, 7, 6 } },
    };
    public static readonly object[][] Classes =
    {
        new object[] { 1, "Warrior", 1, 1.25 },
        new object[] { 2, "Mage", 0, 0.5 },
    };
    public static readonly object[][] Monsters =
    {
        new object[] { 5001, "Wolf", 10 },
        new object[] { 5002, "Bear", 20 },
    };
    public static readonly byte[] VariableBlock = Encoding.ASCII.GetBytes("TALK-PROC-BLOCK!");

    /// <summary>Offset of the first item row: header 8 bytes, then row size and row count.</summary>
    public const int ItemRowsOffset = 16;
    public const int ItemRowSize = 92;

    public static (string Dir, string Config, string Data) Create()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalsalix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var config = Path.Combine(dir, "JD_v7.cfg");
        File.Copy(ConfigFile, config);
        var data = Path.Combine(dir, "elements.data");
        File.WriteAllBytes(data, BuildData());
        return (dir, config, data);
    }

    public static byte[] BuildData()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The first header int combines 0x10000000 with the version, here 0x10000007.
        w.Write(0x10000000 | Version);
        w.Write(0x5A000000);
        // Only string columns take their length from this array. Each string is encoded as UTF-16
        // and padded with zeros to that length.
        WriteTable(w, ItemRowSize, Items, new[] { 0, 64, 0, 0, 0, 0, 4 });
        // Class rows are 4 + 32 + 4 + 8 = 48 bytes, the last value being a double; monster rows
        // are 4 + 32 + 4 = 40.
        WriteTable(w, 48, Classes, new[] { 0, 32, 0, 0 });
        WriteTable(w, 40, Monsters, new[] { 0, 32, 0 });
        w.Write(new byte[104]);
        w.Write(VariableBlock);
        return ms.ToArray();
    }

    private static void WriteTable(BinaryWriter w, int rowSize, object[][] rows, int[] sizes)
    {
        w.Write(rowSize);
        w.Write(rows.Length);
        foreach (var row in rows)
        {
            for (int i = 0; i < row.Length; i++)
            {
                switch (row[i])
                {
                    case int v: w.Write(v); break;
                    case long v: w.Write(v); break;
                    case float v: w.Write(v); break;
                    case double v: w.Write(v); break;
                    case byte[] v: w.Write(v); break;
                    case string s:
                        // A name must fit its column: UTF-16 uses 2 bytes per character, so 64
                        // bytes hold 32 characters. A longer name makes CopyTo throw.
                        var bytes = new byte[sizes[i]];
                        Encoding.Unicode.GetBytes(s).CopyTo(bytes, 0);
                        w.Write(bytes);
                        break;
                }
            }
        }
    }
}
