/*
 * Lets the user pick a picture file, crop a square from it and get that square back as JPEG bytes.
 * PickAsync opens a file picker, decodes the first chosen file into a Bitmap and passes it to
 * CropAsync. CropAsync builds a modal window where the picture is letterboxed under a transparent
 * canvas holding a dashed selection rectangle. Its local functions Shown, StartSquare and
 * SetSquare keep that rectangle square and inside the picture's shown area. On "Use this", Encode
 * maps the selection from screen units back to source pixels and redraws it at StoredSize. A
 * TaskCompletionSource carries the result, and cancelling, closing the window or a failed load all
 * yield null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Threading.Tasks;

namespace belmetro.avalonia.admintool.ServerManager;

//
// Picture picker with an interactive crop: the chosen picture opens over a
// viewport, and dragging on it draws a square selection. The selected
// square is scaled to one standard size, so every stored photo has the
// same dimensions.
//
public static class PictureDialog
{
    /// <summary>
    /// Edge length in pixels of every encoded result; Encode draws any crop into this square, so a
    /// 100-pixel crop is scaled up and a 1000-pixel crop scaled down.
    /// </summary>
    const int StoredSize = 256;

    //
    // Picks a picture and lets the user crop it to a square, returned as a
    // StoredSize by StoredSize JPEG. Null when cancelled.
    //
    public static async Task<byte[]?> PickAsync(Visual owner, string title)
    {
        // The picker and the modal dialog both need an owning Window; any other top level, or
        // none, returns null before anything is shown.
        if (TopLevel.GetTopLevel(owner) is not Window parent)
            return null;

        var files = await parent.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Pictures")
            {
                Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.tif", "*.tiff" },
            } },
        });
        // An empty list means the picker was dismissed.
        if (files.Count == 0)
            return null;

        Bitmap source;
        // Any exception while opening or decoding the file is treated like a cancel.
        try
        {
            await using var stream = await files[0].OpenReadAsync();
            source = new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }

        return await CropAsync(parent, source);
    }

    //
    // The crop as its own dialog: the picture's shown frame with a square
    // selection over it, drawn by dragging and always locked to a square.
    //
    static async Task<byte[]?> CropAsync(Window parent, Bitmap source)
    {
        // Use, Cancel and Closed all complete this; TrySetResult ignores every call after the
        // first, so the Closed that follows a Use keeps the encoded bytes.
        var answer = new TaskCompletionSource<byte[]?>();

        var dialog = new Window
        {
            Title = "Crop the picture",
            Width = 560,
            Height = 620,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var image = new Image
        {
            Source = source,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var selection = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = 2,
            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 },
            Fill = new SolidColorBrush(Colors.White, 0.15),
        };

        // The transparent background makes the whole canvas hit-testable, so presses land anywhere
        // over the picture, not only on the rectangle.
        var canvas = new Canvas
        {
            Background = Brushes.Transparent,
        };
        canvas.Children.Add(selection);

        var frame = new Panel
        {
            Background = Brushes.Black,
        };
        frame.Children.Add(image);
        // Added after the image so it sits on top and gets the pointer input; the Panel gives both
        // the same size, so canvas coordinates are frame coordinates.
        frame.Children.Add(canvas);

        // Layout passes repeat, and the NaN check places the centred square only once; before the
        // first real layout Shown is empty, StartSquare does nothing, and a later pass retries.
        frame.LayoutUpdated += (_, _) =>
        {
            if (double.IsNaN(selection.Width) || selection.Width <= 0)
                StartSquare();
        };

        System.Nullable<Point> start = null;
        canvas.PointerPressed += (_, e) => start = e.GetPosition(canvas);
        canvas.PointerMoved   += (_, e) =>
        {
            if (start == null) return;
            var point = e.GetPosition(canvas);
            var bounds = Shown();
            // The shorter drag distance keeps the shape square: start (100,100) and pointer
            // (40,180) give side 60, left 40 and top 100.
            double side = Math.Min(Math.Abs(point.X - start.Value.X),
                                   Math.Abs(point.Y - start.Value.Y));
            double left = point.X < start.Value.X ? start.Value.X - side : start.Value.X;
            double top  = point.Y < start.Value.Y ? start.Value.Y - side : start.Value.Y;

            // The corner is clamped into the shown picture and the side shrunk to fit its right
            // and bottom edges; a corner pushed onto an edge leaves side 0.
            left = Math.Clamp(left, bounds.X, bounds.Right);
            top  = Math.Clamp(top,  bounds.Y, bounds.Bottom);
            side = Math.Min(side, Math.Min(bounds.Right - left, bounds.Bottom - top));
            // Squares of 4 units or less are skipped, so a plain click keeps the previous
            // selection.
            if (side > 4) SetSquare(new Rect(left, top, side, side));
        };
        canvas.PointerReleased += (_, _) => start = null;

        var useButton = new Button
        {
            Content = "Use this",
            MinWidth = 90,
            IsDefault = true,
        };
        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90,
            IsCancel = true,
        };

        useButton.Click += (_, _) =>
        {
            // Shown is recomputed here, from the same layout the selection was drawn in.
            answer.TrySetResult(Encode(source, Shown(), new Rect(
                Canvas.GetLeft(selection), Canvas.GetTop(selection),
                selection.Width, selection.Height)));
            dialog.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            answer.TrySetResult(null);
            dialog.Close();
        };
        dialog.Closed += (_, _) => answer.TrySetResult(null);

        Rect Shown()
        {
            double width = frame.Bounds.Width, height = frame.Bounds.Height;
            if (width <= 0 || height <= 0 || source.PixelSize.Width == 0)
                return default;
            // Uniform stretch letterboxes; the rest of this works on the
            // picture's actual shown rectangle inside it.
            double ratio = Math.Min(width / source.PixelSize.Width, height / source.PixelSize.Height);
            double shownWidth = source.PixelSize.Width * ratio;
            double shownHeight = source.PixelSize.Height * ratio;
            return new Rect((width - shownWidth) / 2, (height - shownHeight) / 2,
                            shownWidth, shownHeight);
        }

        void StartSquare()
        {
            var bounds = Shown();
            if (bounds.Width <= 0) return;
            // The largest centred square: in the example above, side 200 at (100, 50).
            double side = Math.Min(bounds.Width, bounds.Height);
            SetSquare(new Rect(bounds.X + (bounds.Width - side) / 2,
                               bounds.Y + (bounds.Height - side) / 2, side, side));
        }

        void SetSquare(Rect square)
        {
            selection.Width = square.Width;
            selection.Height = square.Height;
            Canvas.SetLeft(selection, square.X);
            Canvas.SetTop(selection, square.Y);
        }

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { useButton, cancelButton },
        };
        var hint = new TextBlock
        {
            Text = "Drag to choose the square to keep.",
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brushes.Gray,
        };
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        DockPanel.SetDock(hint, Dock.Bottom);

        dialog.Content = new DockPanel
        {
            Margin = new Thickness(14),
            Children =
            {
                buttonRow,
                hint,
                frame,
            },
        };

        // ShowDialog completes on close, and by then the Closed handler has set the answer at the
        // latest.
        await dialog.ShowDialog(parent);
        return await answer.Task;
    }

    //
    // Crops to the selected square and scales it to one standard size, so a
    // photo's dimensions are always the same no matter what it was picked at.
    //
    static byte[]? Encode(Bitmap source, Rect shown, Rect selection)
    {
        // With no layout yet or no selection, Use returns null.
        if (shown.Width <= 0 || double.IsNaN(selection.Width) || selection.Width <= 0)
            return null;
        // A single factor suffices because uniform stretch keeps the aspect ratio: 800 / 400 = 2
        // maps the selection (100, 50, 200, 200) to the source crop (200, 0, 400, 400).
        double scale = source.PixelSize.Width / shown.Width;
        var crop = new Rect(
            (selection.X - shown.X) * scale,
            (selection.Y - shown.Y) * scale,
            selection.Width * scale,
            selection.Height * scale);

        var standard = new RenderTargetBitmap(new PixelSize(StoredSize, StoredSize));
        using (var drawing = standard.CreateDrawingContext())
        {
            // Draws the crop region of the source over the whole target, scaling it to StoredSize
            // by StoredSize.
            drawing.DrawImage(source, crop, new Rect(0, 0, StoredSize, StoredSize));
        }

        using var stream = new MemoryStream();
        standard.Save(stream, new JpegBitmapEncoderOptions { Quality = 90 });
        return stream.ToArray();
    }
}
