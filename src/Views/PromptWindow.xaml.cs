/*
 * Shows a prompt window where the user picks one of several BrowserTarget entries for a URL,
 * reporting the choice through BrowserSelected or a cancel through PromptDismissed. The
 * constructor stores the settings and loads the XAML elements. It then applies the background
 * color and opacity, and fills either a row of tiles or a ring on a canvas around the first
 * candidate. Each tile shows the executable's icon or a letter badge, an optional Ctrl+digit hint
 * and an optional name, and raises BrowserSelected when clicked; Ctrl+1 to Ctrl+9 pick the same
 * candidates by list index. Escape, the close button and window closing all funnel into one
 * dismissal guarded by a flag, and once the native window exists a blur-behind accent is requested
 * from user32.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

using BrowserChooser.Models;

namespace BrowserChooser.Views
{
    public partial class PromptWindow : Window
    {
        private readonly Uri _url;
        private readonly List<BrowserTarget> _candidates;
        private readonly PromptStyle _style;
        private readonly bool _showBrowserNames;
        private readonly bool _showURL;
        private readonly int _iconSize;
        private readonly PromptStyleSettings _styleSettings;
        /// <summary>
        /// Set by the first DismissPrompt call, so PromptDismissed fires at most once even when
        /// Escape or the close button is followed by the window closing.
        /// </summary>
        private bool _dismissed;

        /// <summary>
        /// Raised with the chosen candidate on a tile click or a Ctrl+digit key; nothing in this
        /// class closes the window after raising it.
        /// </summary>
        public event Action<BrowserTarget>? BrowserSelected;
        /// <summary>
        /// Raised from Escape, the close button or the Closing event; because Closing also routes
        /// here, a close that follows a selection raises it too unless it already fired.
        /// </summary>
        public event Action? PromptDismissed;

        public PromptWindow(
            Uri url,
            List<BrowserTarget> candidates,
            string title,
            PromptStyle style,
            bool showBrowserNames,
            bool showURL,
            int iconSize,
            PromptStyleSettings styleSettings)
        {
            _url = url;
            _candidates = candidates;
            _style = style;
            _showBrowserNames = showBrowserNames;
            _showURL = showURL;
            _iconSize = iconSize;
            _styleSettings = styleSettings;

            // InitializeComponent must run before ApplyStyleSettings and BuildLayout, which read
            // and change the named elements it creates, such as BackgroundBorder and
            // BrowserItemsRow.
            InitializeComponent();

            this.Closing += Window_Closing;
            this.Title = title;

            ApplyStyleSettings();
            BuildLayout();
        }

        private void ApplyStyleSettings() {
            // Apply background color and opacity values
            SolidColorBrush bgBrush;
            
            // Both an empty setting and a parse failure fall back to the brush already on
            // BackgroundBorder; if that brush is not a SolidColorBrush, white is used.
            if (!string.IsNullOrEmpty(_styleSettings.BackgroundColor)) {
                // User specified custom color
                try {
                    // ColorFromHex throws ArgumentException on a bad length and Convert.ToByte
                    // throws on non-hex digits; the catch turns either into the fallback.
                    bgBrush = new SolidColorBrush(ColorFromHex(_styleSettings.BackgroundColor));
                } catch {
                    // Fall back to the current background if hex is invalid
                    bgBrush = BackgroundBorder.Background as SolidColorBrush ?? 
                              new SolidColorBrush(Colors.White);
                }
            } else {
                // Use the current background
                bgBrush = BackgroundBorder.Background as SolidColorBrush ?? 
                          new SolidColorBrush(Colors.White);
            }
            
            // Apply opacity to the brush color
            var brush = new SolidColorBrush(bgBrush.Color);
            // Opacity goes on a fresh brush rather than the one taken from the border; brush
            // opacity multiplies with the color's own alpha, so "#80FFFFFF" at Opacity 0.5 renders
            // at about a quarter.
            brush.Opacity = _styleSettings.Opacity;
            BackgroundBorder.Background = brush;
        }

        /// <summary>
        /// Accepts RGB, ARGB, RRGGBB or AARRGGBB, with or without a leading '#'. Short forms double
        /// each digit, so "F80" gives red FF, green 88, blue 00, with alpha 255.
        /// </summary>
        private static Color ColorFromHex(string hex) {
            hex = hex.TrimStart('#');
            byte a = 255, r = 0, g = 0, b = 0;
            
            if (hex.Length == 3) {
                r = Convert.ToByte(new string(hex[0], 2), 16);
                g = Convert.ToByte(new string(hex[1], 2), 16);
                b = Convert.ToByte(new string(hex[2], 2), 16);
            } else if (hex.Length == 4) {
                // In the four-digit form the first digit is alpha, matching the eight-digit
                // AARRGGBB order.
                a = Convert.ToByte(new string(hex[0], 2), 16);
                r = Convert.ToByte(new string(hex[1], 2), 16);
                g = Convert.ToByte(new string(hex[2], 2), 16);
                b = Convert.ToByte(new string(hex[3], 2), 16);
            } else if (hex.Length == 6) {
                r = Convert.ToByte(hex.Substring(0, 2), 16);
                g = Convert.ToByte(hex.Substring(2, 2), 16);
                b = Convert.ToByte(hex.Substring(4, 2), 16);
            } else if (hex.Length == 8) {
                a = Convert.ToByte(hex.Substring(0, 2), 16);
                r = Convert.ToByte(hex.Substring(2, 2), 16);
                g = Convert.ToByte(hex.Substring(4, 2), 16);
                b = Convert.ToByte(hex.Substring(6, 2), 16);
            } else {
                throw new ArgumentException("Hex color must be 3, 4, 6, or 8 characters");
            }
            
            return Color.FromArgb(a, r, g, b);
        }

        private void BuildLayout()
        {
            // Set browser name visibility
            BrowserNameText.Visibility = _showBrowserNames ? Visibility.Visible : Visibility.Collapsed;

            // Set URL display
            if (_showURL)
            {
                // Uri.Host omits the port and PathAndQuery omits the fragment, so the shown text
                // is host, path and query only, prefixed by a lock for https.
                var displayUrl = _url.Host;
                var protocol = _url.Scheme == "https" ? "🔒 " : "";
                UrlDisplay.Text = protocol + displayUrl + _url.PathAndQuery;
                UrlDisplay.Visibility = Visibility.Visible;
            }
            else
            {
                UrlDisplay.Visibility = Visibility.Collapsed;
            }

            // Build browser layout based on style
            if (_style == PromptStyle.Circle && _candidates.Count > 1)
            {
                BrowserScrollViewer.Visibility = Visibility.Collapsed;
                BrowserCanvasCircle.Visibility = Visibility.Visible;
                BuildCircleLayout();
            }
            else
            {
                BrowserScrollViewer.Visibility = Visibility.Visible;
                BrowserCanvasCircle.Visibility = Visibility.Collapsed;
                BuildRowLayout();
            }
        }

        private void BuildRowLayout()
        {
            // The row ends up with one tile per candidate in list order; the index passed along
            // sets each tile's Ctrl hint.
            BrowserItemsRow.Children.Clear();

            for (int i = 0; i < _candidates.Count; i++)
            {
                var browser = _candidates[i];
                var tile = CreateBrowserTile(browser, i);
                BrowserItemsRow.Children.Add(tile);
            }
        }

        private void BuildCircleLayout()
        {
            BrowserCanvasCircle.Children.Clear();

            // With no candidates the canvas stays empty and keeps its previous size.
            if (_candidates.Count == 0) return;

            // The centre tile is about a third larger: with iconSize 48 it is (int)64.32 = 64
            // pixels, placed at 164 - 32 = 132 on both axes.
            var primarySize = (int)(_iconSize * 1.34);
            // The radius of the ring. With an iconSize of 48 the radius is 120, the canvas is
            // 120*2+48+40 = 328 wide, and the centre is at 164.
            var radiusX = _iconSize * 2.5;
            var radiusY = _iconSize * 2.5;

            // Calculate canvas size
            var canvasSize = radiusX * 2 + _iconSize + 40;
            BrowserCanvasCircle.Width = canvasSize;
            BrowserCanvasCircle.Height = canvasSize;

            var centerX = canvasSize / 2;
            var centerY = canvasSize / 2;

            // Add primary browser (first one)
            var primaryTile = CreateBrowserTile(_candidates[0], 0, primarySize);
            Canvas.SetLeft(primaryTile, centerX - primarySize / 2.0);
            Canvas.SetTop(primaryTile, centerY - primarySize / 2.0);
            BrowserCanvasCircle.Children.Add(primaryTile);

            // Add secondary browsers in circle
            if (_candidates.Count > 1)
            {
                var secondaryCount = _candidates.Count - 1;
                for (int i = 0; i < secondaryCount; i++)
                {
                    // Angles are spaced evenly starting at -π/2, and since canvas Y grows downward
                    // the first secondary sits straight above the centre; three secondaries get
                    // -90°, 30° and 150°.
                    var angle = (2 * Math.PI * i) / secondaryCount - Math.PI / 2;
                    // Subtracting half the icon size shifts each tile back toward its ring point;
                    // with iconSize 48 the first secondary lands at left 164 + 0 - 24 = 140, top
                    // 164 - 120 - 24 = 20.
                    var x = centerX + radiusX * Math.Cos(angle) - _iconSize / 2.0;
                    var y = centerY + radiusY * Math.Sin(angle) - _iconSize / 2.0;

                    // Candidate i + 1 is used because index 0 is the centre tile, which keeps each
                    // Ctrl hint equal to the candidate's list position.
                    var secondaryTile = CreateBrowserTile(_candidates[i + 1], i + 1);
                    Canvas.SetLeft(secondaryTile, x);
                    Canvas.SetTop(secondaryTile, y);
                    BrowserCanvasCircle.Children.Add(secondaryTile);
                }
            }
        }

        /// <summary>
        /// Builds a vertical tile holding the icon or a letter badge, an optional Ctrl hint and an
        /// optional name. overrideSize enlarges only the ring's centre tile, and index decides the
        /// hint.
        /// </summary>
        private FrameworkElement CreateBrowserTile(BrowserTarget browser, int index, int? overrideSize = null)
        {
            var size = overrideSize ?? _iconSize;
            
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(8, 4, 8, 4),
                Cursor = Cursors.Hand,
                Width = size + 16
            };

            // Browser icon - get from EXE or fallback to letter
            var iconImage = new Image
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // A null result means no usable icon, and the tile switches to the letter badge below.
            var bitmapSource = GetBrowserIcon(browser);
            if (bitmapSource != null)
            {
                iconImage.Source = bitmapSource;
            }
            else
            {
                // Fallback to letter if no icon available
                iconImage.Visibility = Visibility.Collapsed;
                // The badge shows the first character of the display name upper-cased, or "?" when
                // the name is empty. It sits on a rounded accent-colored square, and theme brushes
                // are looked up with fixed fallbacks.
                var fallbackIcon = new TextBlock
                {
                    Text = browser.EffectiveDisplayName.Length > 0
                        ? browser.EffectiveDisplayName.Substring(0, 1).ToUpperInvariant()
                        : "?",
                    FontSize = size * 0.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = this.TryFindResource("TextOnAccentFillColorPrimaryBrush") as Brush ?? Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var iconBorder = new Border
                {
                    Width = size,
                    Height = size,
                    Background = this.TryFindResource("AccentFillColorDefaultBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(100, 140, 200)),
                    CornerRadius = new CornerRadius(size / 4.0),
                    Child = fallbackIcon,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                panel.Children.Add(iconBorder);
            }

            // The Image is added only when an icon was found, so a tile holds either the Image or
            // the badge, never both.
            if (iconImage.Visibility == Visibility.Visible)
            {
                panel.Children.Add(iconImage);
            }

            // Keyboard shortcut hint
            if (index < 9)
            {
                // Only the first nine tiles get a hint, matching the Ctrl+1 to Ctrl+9 keys handled
                // in Window_PreviewKeyDown.
                var shortcutText = new TextBlock
                {
                    Text = $"Ctrl+{index + 1}",
                    FontSize = 9,
                    Foreground = this.TryFindResource("TextFillColorSecondaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                panel.Children.Add(shortcutText);
            }

            // Browser name (if enabled)
            if (_showBrowserNames)
            {
                var nameText = new TextBlock
                {
                    Text = browser.EffectiveDisplayName,
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = size + 16,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                panel.Children.Add(nameText);
            }

            // Hover effect
            panel.MouseEnter += (_, _) =>
            {
                // The 1.1 scale is centred on the panel's rendered size; as a render transform it
                // enlarges the tile without shifting its neighbours.
                panel.RenderTransform = new ScaleTransform(1.1, 1.1, panel.ActualWidth / 2, panel.ActualHeight / 2);
            };

            panel.MouseLeave += (_, _) =>
            {
                panel.RenderTransform = null;
            };

            // Click handler
            panel.MouseLeftButtonUp += (_, _) =>
            {
                // The lambda captures this tile's browser, so each tile reports its own candidate.
                BrowserSelected?.Invoke(browser);
            };

            return panel;
        }

        private static BitmapSource? GetBrowserIcon(BrowserTarget browser)
        {
            // A missing path or file returns null, so the tile uses the letter badge.
            if (browser.ExecutablePath == null || !File.Exists(browser.ExecutablePath))
            {
                return null;
            }

            try
            {
                // ExtractAssociatedIcon returns the icon Windows associates with the file; the
                // using disposes it after conversion.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(browser.ExecutablePath);
                if (icon == null) return null;

                using (var bitmap = icon.ToBitmap())
                {
                    // GetHbitmap creates a GDI handle that garbage collection does not free. The
                    // finally releases it with DeleteObject after the BitmapSource is created,
                    // even if creation throws.
                    var hBitmap = bitmap.GetHbitmap();
                    try
                    {
                        return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }
            catch
            {
                // Any failure during extraction or conversion is treated like a missing icon.
                return null;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                DismissPrompt();
                e.Handled = true;
                return;
            }

            // The exact comparison means Ctrl alone must be held, so Ctrl+Shift+1 is ignored. Only
            // the top-row digit keys map; keypad digits fall to -1.
            if (Keyboard.Modifiers == ModifierKeys.Control) {
                int index = e.Key switch {
                    Key.D1 => 0,
                    Key.D2 => 1,
                    Key.D3 => 2,
                    Key.D4 => 3,
                    Key.D5 => 4,
                    Key.D6 => 5,
                    Key.D7 => 6,
                    Key.D8 => 7,
                    Key.D9 => 8,
                    _ => -1
                };

                // An index past the list, such as Ctrl+5 with three candidates, is left unhandled.
                if (index >= 0 && index < _candidates.Count) {
                    BrowserSelected?.Invoke(_candidates[index]);
                    e.Handled = true;
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DismissPrompt();
        }

        /// <summary>
        /// Subscribed in the constructor, so closing the window by any means reports a dismissal
        /// unless one was already reported.
        /// </summary>
        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            DismissPrompt();
        }

        private void DismissPrompt()
        {
            if (_dismissed) return;
            _dismissed = true;
            PromptDismissed?.Invoke();
        }

        /// <summary>
        /// The native window handle first exists at this point, which EnableBlur needs; any
        /// exception from the blur request is swallowed.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                EnableBlur();
            }
            catch (Exception)
            {
                // If blur fails, the window still works with its normal background
            }
        }

        private void EnableBlur()
        {
            var windowHelper = new WindowInteropHelper(this);

            var accentPolicy = new AccentPolicy
            {
                AccentState = AccentState.ACCENT_ENABLE_BLURBEHIND
            };

            // The policy struct is copied into unmanaged memory because
            // WindowCompositionAttributeData carries it as a pointer plus its size.
            var accentStructSize = Marshal.SizeOf(accentPolicy);
            var accentPtr = Marshal.AllocHGlobal(accentStructSize);
            Marshal.StructureToPtr(accentPolicy, accentPtr, false);

            var data = new WindowCompositionAttributeData
            {
                Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                SizeOfData = accentStructSize,
                Data = accentPtr
            };

            SetWindowCompositionAttribute(windowHelper.Handle, ref data);

            // The buffer is freed right after the call returns; the call's return value is not
            // checked.
            Marshal.FreeHGlobal(accentPtr);
        }

        #region Native interop structures for blur

        internal enum AccentState
        {
            ACCENT_DISABLED = 0,
            ACCENT_ENABLE_GRADIENT = 1,
            ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
            ACCENT_ENABLE_BLURBEHIND = 3,
            ACCENT_ENABLE_ACRYLICBLURBEHIND = 4,
            ACCENT_ENABLE_HOSTBACKDROP = 5
        }

        internal enum WindowCompositionAttribute
        {
            WCA_ACCENT_POLICY = 19
        }

        /// <summary>
        /// Fields marshal in declaration order, so reordering or retyping them changes the native
        /// layout passed by pointer.
        /// </summary>
        internal struct AccentPolicy
        {
            public AccentState AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        /// <summary>
        /// Passed by reference to SetWindowCompositionAttribute, so field order and types here also
        /// define the native layout.
        /// </summary>
        internal struct WindowCompositionAttributeData
        {
            public WindowCompositionAttribute Attribute;
            public nint Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        internal static extern int SetWindowCompositionAttribute(nint hwnd,
            ref WindowCompositionAttributeData data);

        /// <summary>
        /// Used by GetBrowserIcon to release the handle that GetHbitmap creates.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        #endregion
    }
}
