/*
 * The colour themes and the small control factories that both windows build with. Every brush is
 * one shared SolidColorBrush whose Color Apply changes, so a theme picked in the settings dialog,
 * or applied by Diagnostics between renders, repaints the open windows at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelsaNor {
  internal static class Theme {
    public static readonly SolidColorBrush Background = new SolidColorBrush();
    public static readonly SolidColorBrush Border = new SolidColorBrush();
    public static readonly SolidColorBrush Foreground = new SolidColorBrush();
    public static readonly SolidColorBrush Muted = new SolidColorBrush();
    public static readonly SolidColorBrush Accent = new SolidColorBrush();
    public static readonly SolidColorBrush OnAccent = new SolidColorBrush();
    public static readonly SolidColorBrush Recording = new SolidColorBrush();
    public static readonly SolidColorBrush Warning = new SolidColorBrush();

    /// <summary>
    /// Key of the theme last applied; the settings dialog keeps it to undo its preview.
    /// </summary>
    public static string CurrentKey { get; private set; }

    static Theme() {
      Apply("White");
    }

    /// <summary>
    /// Keys are those the settings dialog offers; any other key falls back to White. Recording
    /// and Warning match the tray badge colours in every theme, and Navy is the dark one.
    /// </summary>
    public static void Apply(string key) {
      string[] colors;
      switch (key) {
        case "Sky": colors = new[] { "#EAF4FD", "#BBD4EC", "#16263D", "#56687F", "#1D5BA5", "#FFFFFF" }; break;
        case "Mint": colors = new[] { "#E8F6EF", "#B6DCCA", "#16263D", "#55695F", "#1D5BA5", "#FFFFFF" }; break;
        case "Lavender": colors = new[] { "#F1EEFA", "#D1CAEB", "#16263D", "#5F5F7D", "#1D5BA5", "#FFFFFF" }; break;
        case "Navy": colors = new[] { "#16263D", "#2F4463", "#F1F4F9", "#A3B1C4", "#6AA6EE", "#0F1B2C" }; break;
        default: key = "White"; colors = new[] { "#FFFFFF", "#D6DDE7", "#16263D", "#5E6B7D", "#1D5BA5", "#FFFFFF" }; break;
      }
      Background.Color = Parse(colors[0]);
      Border.Color = Parse(colors[1]);
      Foreground.Color = Parse(colors[2]);
      Muted.Color = Parse(colors[3]);
      Accent.Color = Parse(colors[4]);
      OnAccent.Color = Parse(colors[5]);
      Recording.Color = Color.FromRgb(208, 33, 49);
      Warning.Color = Color.FromRgb(172, 94, 0);
      CurrentKey = key;
    }

    /// <summary>
    /// A new brush for a "#RRGGBB" colour, for controls that keep one colour in every theme.
    /// </summary>
    public static SolidColorBrush Brush(string hex) {
      return new SolidColorBrush(Parse(hex));
    }

    public static TextBlock Label(string text, double size, Brush brush) {
      return new TextBlock { Text = text, FontSize = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// The 6-pixel right margin spaces buttons in a row; callers zero it on the last one.
    /// </summary>
    public static Button Button(object content, string tooltip, double width) {
      return new Button {
        Content = content, ToolTip = tooltip, Width = width, Height = 34,
        Margin = new Thickness(0, 0, 6, 0), Background = Background, Foreground = Foreground,
        BorderBrush = Border, FontSize = 12
      };
    }

    /// <summary>
    /// An outlined folder, 16 by 13, drawn in the foreground brush.
    /// </summary>
    public static UIElement FolderGlyph() {
      return new Path {
        Data = Geometry.Parse("M1,2 L6,2 L8,4 L15,4 L15,12 L1,12 Z M1,6 L15,6"),
        Stroke = Foreground, StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round,
        Width = 16, Height = 13, SnapsToDevicePixels = true
      };
    }

    private static Color Parse(string hex) {
      return (Color)ColorConverter.ConvertFromString(hex);
    }
  }
}
