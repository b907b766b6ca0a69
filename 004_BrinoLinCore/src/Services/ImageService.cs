using System.IO;
using System.Runtime.CompilerServices;
using BrinoLin.Core.Skins;

namespace BrinoLin.Core.Services;

/// <summary>
/// Die Schaltflächen- und Symbolbilder des gewählten Skins als PNG-Bytes. Ein Bild wird aus
/// Skins/&lt;Skin&gt;/&lt;Name&gt;.png neben der Anwendung gelesen; fehlt es, gibt es ein leeres
/// Platzhalterbild.
/// </summary>
public class ImageService
{
    // 1×1 Pixel, transparent.
    private static readonly byte[] Placeholder =
        Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

    private readonly Dictionary<string, byte[]> images = [];
    private string folder = "";

    public ImageService() => LoadSkin(default);

    public void LoadSkin(Skin skin)
    {
        lock (images)
        {
            images.Clear();
            folder = Path.Combine(AppContext.BaseDirectory, "Skins", skin.ToString());
        }
    }

    private byte[] Image([CallerMemberName] string name = "")
    {
        lock (images)
        {
            if (!images.TryGetValue(name, out var image))
            {
                string file = Path.Combine(folder, name + ".png");
                images[name] = image = File.Exists(file) ? File.ReadAllBytes(file) : Placeholder;
            }
            return image;
        }
    }

    public byte[] Ok => Image();
    public byte[] Cancel => Image();
    public byte[] Discard => Image();
    public byte[] Globe => Image();
    public byte[] GlobePlay => Image();
    public byte[] HeartGreen => Image();
    public byte[] HeartGreenPlay => Image();
    public byte[] HeartRed => Image();
    public byte[] HeartRedPlay => Image();
    public byte[] HeartBlue => Image();
    public byte[] HeartBluePlay => Image();
}
