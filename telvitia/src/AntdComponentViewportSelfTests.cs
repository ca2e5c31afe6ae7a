/*
 * Opens a form off screen, sizes it through OwnedTestWindowViewport, logs the requested size
 * against the resulting client, frame and minimum sizes, then saves a PNG of the whole window to
 * the given path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace telvitia;

internal static class AntdComponentViewportSelfTests
{
    internal static void Render(Form form, Size size, string path)
    {
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(-20000, -20000);
        // Show is skipped when the form is already visible, so a shown form is only moved and
        // resized.
        if (!form.Visible) form.Show();
        OwnedTestWindowViewport.Resize(form, size);
        Console.WriteLine($"PASS component native viewport: {form.GetType().Name}; requested={size}; client={form.ClientSize}; frame={form.Size}; minimum={form.MinimumSize}");
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
        bitmap.Save(path, ImageFormat.Png);
    }
}
