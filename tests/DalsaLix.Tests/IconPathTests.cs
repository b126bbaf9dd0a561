/*
 * Writes a GBK-encoded path_data.csv and one PNG, then checks the icon ID lookups. ID 11 maps to
 * the PNG named after its path's file name. ID 12, whose PNG was not written, and the unlisted ID
 * 13 both give null.
 */
using System.Text;
using DalsaLix.Services;

namespace DalsaLix.Tests;

public class IconPathTests
{
    [Fact]
    public void AnIconPathIsThePngOfTheFileThatPathDataNames()
    {
        Directory.CreateDirectory(IconPathService.IconFolder);
        File.WriteAllText(Path.Combine(IconPathService.IconFolder, "path_data.csv"),
            "id,path\r\n11,\"Surfaces\\图标\\铁剑.dds\"\r\n12,Surfaces/图标/药水.dds\r\n", IconPathService.Gbk);
        var png = Path.Combine(AppContext.BaseDirectory, "data", "png", "铁剑.png");
        Directory.CreateDirectory(Path.GetDirectoryName(png)!);
        File.WriteAllBytes(png, new byte[] { 0x89 });

        var service = new IconPathService();

        Assert.Equal(png, service.GetIconPath(11));
        Assert.Null(service.GetIconPath(12));
        Assert.Null(service.GetIconPath(13));
    }
}
