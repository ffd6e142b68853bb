/*
 * Shows a modal colour picker that holds the colour as hue, saturation and brightness in three
 * locals shared by the nested functions and event handlers. Dragging on the square or the hue
 * strip, or typing in the number or hex boxes, writes those locals and then calls Refresh. Refresh
 * redraws the markers, the hue layer, the new swatch and the boxes from them. The syncing flag
 * stops Refresh's own box writes from coming back through TextChanged. Only OK sets the result,
 * converted back to RGB; any other close returns null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// The colour definition box.  A square of saturation × brightness, a strip of hue at
/// its right, and the red/green/blue and hex boxes beside them; every edit updates the others.
/// </summary>
public static class ColorDialog
{
    /// <summary>
    /// Pixel sizes of the square and strip. Pointer positions are divided by these to get s, v and
    /// h, and Refresh multiplies by them to place the markers.
    /// </summary>
    private const double SquareW = 220, SquareH = 160, StripH = 160;

    /// <summary>The colour chosen, or <c>null</c> if the dialog is cancelled.</summary>
    public static async Task<Rgb?> Show(Window owner, Rgb current)
    {
        // The code treats h as degrees in [0, 360) and s and v as fractions from 0 to 1, matching
        // how Square, Strip and Refresh scale them.
        var (h, s, v) = Palette.ToHsv(current);
        var syncing = false;

        var body = Ui.Column(8);
        body.Children.Add(new TextBlock
        {
            Text = L.T("Click in the square for a colour and on the strip for its hue, " +
                       "or type red, green and blue (0–255) or a hex code such as 1F4E79."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Opacity = 0.8,
        });

        // Holds the white-to-pure-hue gradient that Refresh sets. The black overlay added after it
        // draws on top, so saturation rises to the right and brightness falls downward.
        var hueLayer = new Border { Width = SquareW, Height = SquareH };
        var square = new Canvas
        {
            Width = SquareW, Height = SquareH, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Cross),
        };
        square.Children.Add(hueLayer);
        square.Children.Add(new Border
        {
            Width = SquareW, Height = SquareH,
            Background = Gradient(true, (Colors.Transparent, 0), (Colors.Black, 1)),
        });
        // A white ring drawn over a slightly larger black rim stays visible on both light and dark
        // colours. Turning off hit testing lets clicks pass through to the canvas.
        var marker = new Ellipse
        {
            Width = 12, Height = 12, Stroke = Brushes.White, StrokeThickness = 2,
            Fill = Brushes.Transparent, IsHitTestVisible = false,
        };
        var markerRim = new Ellipse
        {
            Width = 14, Height = 14, Stroke = Brushes.Black, StrokeThickness = 1,
            Fill = Brushes.Transparent, IsHitTestVisible = false,
        };
        square.Children.Add(markerRim);
        square.Children.Add(marker);

        // Stops every sixth of the height step through red, yellow, green, cyan, blue and magenta
        // and back to red, so height maps linearly to hue 0 to 360 from top to bottom.
        var strip = new Border
        {
            Width = 22, Height = StripH,
            Background = Gradient(true,
                (Color.FromRgb(255, 0, 0), 0), (Color.FromRgb(255, 255, 0), 1.0 / 6),
                (Color.FromRgb(0, 255, 0), 1.0 / 3), (Color.FromRgb(0, 255, 255), 1.0 / 2),
                (Color.FromRgb(0, 0, 255), 2.0 / 3), (Color.FromRgb(255, 0, 255), 5.0 / 6),
                (Color.FromRgb(255, 0, 0), 1)),
        };
        var stripMarker = new Border
        {
            Width = 28, Height = 5, Background = Brushes.White,
            BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        // Wider than the 22-pixel strip, which sits 3 pixels in, so the 28-wide marker overhangs
        // both edges.
        var stripCanvas = new Canvas
        {
            Width = 28, Height = StripH, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
        };
        Canvas.SetLeft(strip, 3);
        stripCanvas.Children.Add(strip);
        stripCanvas.Children.Add(stripMarker);

        var rBox = Ui.Box("", 56);
        var gBox = Ui.Box("", 56);
        var bBox = Ui.Box("", 56);
        var hexBox = Ui.Box("", 90);
        var newSwatch = new Border
        {
            Width = 64, Height = 40, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
        };
        var currentSwatch = new Border
        {
            Width = 64, Height = 40, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Hex(current)),
        };
        var problem = Ui.Problem();
        // Created only after Refresh runs. The buttons' w! is first used after the window is
        // shown.
        Window? w = null;

        void Refresh()
        {
            var rgb = Palette.FromHsv(h, s, v);
            hueLayer.Background = Gradient(false,
                (Colors.White, 0), (Hex(Palette.FromHsv(h, 1, 1)), 1));
            // For example, s = 0.5 and v = 0.25 give x = 110 and y = 120. The marker is moved back
            // by half its size so it is centred on that point.
            double x = s * SquareW, y = (1 - v) * SquareH;
            Canvas.SetLeft(marker, x - 6); Canvas.SetTop(marker, y - 6);
            Canvas.SetLeft(markerRim, x - 7); Canvas.SetTop(markerRim, y - 7);
            // For example, h = 180 gives 80 pixels down, less 2.5 to centre the 5-pixel marker.
            Canvas.SetTop(stripMarker, h / 360 * StripH - 2.5);
            newSwatch.Background = new SolidColorBrush(Hex(rgb));
            // Without this flag, setting rBox would fire FromNumbers with the new red but the old
            // green and blue, overwriting h, s and v partway through. The finally clears the flag
            // even if a write throws.
            syncing = true;
            try
            {
                rBox.Text = rgb.R.ToString();
                gBox.Text = rgb.G.ToString();
                bBox.Text = rgb.B.ToString();
                hexBox.Text = rgb.ToHex();
            }
            finally { syncing = false; }
            problem.Text = "";
        }

        void Square(Point p)
        {
            // Clamping keeps a captured drag that leaves the square inside the valid range.
            s = Math.Clamp(p.X / SquareW, 0, 1);
            v = 1 - Math.Clamp(p.Y / SquareH, 0, 1);
            Refresh();
        }

        void Strip(Point p)
        {
            h = Math.Clamp(p.Y / StripH, 0, 1) * 360;
            // A click at the very bottom would give exactly 360, so h is held just below it.
            if (h >= 360) h = 359.999;
            Refresh();
        }

        // Capturing the pointer keeps move events arriving after the pointer leaves the square.
        // Moves only act while the left button is held.
        square.PointerPressed += (_, e) => { Square(e.GetPosition(square)); e.Pointer.Capture(square); };
        square.PointerMoved += (_, e) => { if (e.GetCurrentPoint(square).Properties.IsLeftButtonPressed) Square(e.GetPosition(square)); };
        square.PointerReleased += (_, e) => e.Pointer.Capture(null);
        stripCanvas.PointerPressed += (_, e) => { Strip(e.GetPosition(stripCanvas)); e.Pointer.Capture(stripCanvas); };
        stripCanvas.PointerMoved += (_, e) => { if (e.GetCurrentPoint(stripCanvas).Properties.IsLeftButtonPressed) Strip(e.GetPosition(stripCanvas)); };
        stripCanvas.PointerReleased += (_, e) => e.Pointer.Capture(null);

        void FromNumbers()
        {
            if (syncing) return;
            // All three boxes must parse as byte, so "256", "-1" or an empty box fails. In that
            // case the colour and the boxes stay as typed, and only the message appears.
            if (byte.TryParse(rBox.Text, out var r) && byte.TryParse(gBox.Text, out var g)
                && byte.TryParse(bBox.Text, out var b))
            {
                (h, s, v) = Palette.ToHsv(new Rgb(r, g, b));
                Refresh();
            }
            else problem.Text = L.T("Red, green and blue are whole numbers from 0 to 255.");
        }

        void FromHex()
        {
            if (syncing) return;
            // Accepts surrounding spaces and a leading #, so " #1f4e79" becomes "1f4e79".
            // Uri.IsHexDigit accepts both letter cases.
            var hex = (hexBox.Text ?? "").Trim().TrimStart('#');
            if (hex.Length == 6 && hex.All(Uri.IsHexDigit))
            {
                (h, s, v) = Palette.ToHsv(Rgb.FromHex(hex));
                Refresh();
            }
            else problem.Text = L.T("A hex code is six characters, 0–9 and A–F, like 1F4E79.");
        }

        rBox.TextChanged += (_, _) => FromNumbers();
        gBox.TextChanged += (_, _) => FromNumbers();
        bBox.TextChanged += (_, _) => FromNumbers();
        hexBox.TextChanged += (_, _) => FromHex();

        var numbers = Ui.Column(6);
        numbers.Children.Add(Ui.Labeled(L.T("Red"), rBox));
        numbers.Children.Add(Ui.Labeled(L.T("Green"), gBox));
        numbers.Children.Add(Ui.Labeled(L.T("Blue"), bBox));
        numbers.Children.Add(Ui.Labeled(L.T("Hex"), hexBox));
        var swatches = Ui.Row(6);
        var swatchNew = Ui.Column(2);
        swatchNew.Children.Add(new TextBlock
            { Text = L.T("New"), HorizontalAlignment = HorizontalAlignment.Center });
        swatchNew.Children.Add(newSwatch);
        var swatchCur = Ui.Column(2);
        swatchCur.Children.Add(new TextBlock
            { Text = L.T("Current"), HorizontalAlignment = HorizontalAlignment.Center });
        swatchCur.Children.Add(currentSwatch);
        swatches.Children.Add(swatchNew);
        swatches.Children.Add(swatchCur);
        numbers.Children.Add(swatches);

        var pickers = Ui.Row(10);
        pickers.Children.Add(square);
        pickers.Children.Add(stripCanvas);
        pickers.Children.Add(numbers);
        body.Children.Add(pickers);
        body.Children.Add(problem);

        // Stays null on Cancel or when the window is closed any other way.
        Rgb? chosen = null;
        body.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), () => { chosen = Palette.FromHsv(h, s, v); w!.Close(); }, true),
            Ui.Button(L.T("Cancel"), () => w!.Close(), false)));

        // Fills the boxes, markers and hue layer from the starting colour before the window
        // appears. The flag keeps these writes from triggering the parse handlers.
        Refresh();
        w = Ui.Dialog(L.T("Colours"), 620, body);
        // Waits until the dialog closes, by which point OK may have set chosen.
        await w.ShowDialog(owner);
        return chosen;
    }

    /// <summary>
    /// Builds a brush that runs top to bottom when vertical and left to right otherwise. Each
    /// stop's offset is a fraction of the element's size.
    /// </summary>
    internal static LinearGradientBrush Gradient(bool vertical,
        params (Color colour, double offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = vertical
                ? new RelativePoint(0, 1, RelativeUnit.Relative)
                : new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        foreach (var (colour, offset) in stops)
            brush.GradientStops.Add(new GradientStop(colour, offset));
        return brush;
    }

    /// <summary>
    /// Makes an opaque Avalonia Color from the three channels of an Rgb.
    /// </summary>
    internal static Color Hex(Rgb c) => Color.FromRgb(c.R, c.G, c.B);
}
