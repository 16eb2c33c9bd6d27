/*
 * Pixel access to an image, addressed either by x and y or by a single index, with bulk reads and
 * writes. It is disposable, so release it after editing.
 */
using OblaRo.Drawing;

namespace OblaRo.Media;

public interface IImageContext : System.IDisposable
{
    Color GetPixel(int x, int y);
    Color GetPixel(int index);
    Color[] GetAllPixels();

    void SetPixel(int index, Color color);
    void SetAllPixels(Color color);
    void SetAllPixels(Color[] colors);

    int Width { get; }
    int Height { get; }
}
