/*
 * Builds the prompter window entirely in code. Populate sets the window's chrome, calls AddStyles
 * to install class-based button and text styles, then creates the layered content tree,
 * registering each element that is looked up by name. Small helpers make brushes and setters,
 * append styles in order, and pair an element's Name with its name-scope registration. The content
 * is one Grid whose children overlap in a single cell, so their listed order decides what is drawn
 * over what. Most overlays, chips, notices and the style strip start hidden or transparent and are
 * switched on at run time.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace SolreDex.App.Views
{
    public partial class PrompterWindow : Window
    {
        /// <summary>
        /// Wraps a packed 32-bit color in an immutable brush. An immutable brush can't be changed
        /// after creation, so one instance can be shared by elements and styles without one change
        /// affecting another.
        /// </summary>
        private static IBrush Brush(uint color) => new ImmutableSolidColorBrush(color);

        /// <summary>
        /// Shorthand for a style setter. Sizes are passed as doubles, such as 22d and 0d, to match
        /// the double-typed layout properties they set.
        /// </summary>
        private static Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);

        /// <summary>
        /// Builds one style from a selector and its setters and appends it to the list. Position in
        /// the list matters, because later styles win over earlier ones with equally specific
        /// selectors.
        /// </summary>
        private static void AddStyle(Styles styles, Func<Selector?, Selector> selector, params SetterBase[] setters)
        {
            // The selector delegate starts from null and chains from there, as in
            // x.OfType<Button>().Class("hud") in AddStyles, so each call describes its whole
            // selector.
            var style = new Style(selector);
            foreach (var setter in setters)
                style.Setters.Add(setter);
            // Appending, never inserting, makes the order of AddStyle calls the precedence order
            // the later comments depend on.
            styles.Add(style);
        }

        /// <summary>
        /// Sets Name and registers the element under that same name, so lookups by name and the
        /// element's own Name always agree. Each name may be registered only once in a scope, so a
        /// repeated name here fails while the tree is being built.
        /// </summary>
        private static T Named<T>(INameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            // Returning the element lets the call sit inline inside object and collection
            // initializers, which is how Populate builds the whole tree in one nested expression.
            return element;
        }

        /// <summary>
        /// Builds the prompter's whole visual tree, its styles and its name scope in code. Elements
        /// that code elsewhere refers to are created through Named; the rest stay anonymous.
        /// </summary>
        private static void Populate(IServiceProvider serviceProvider, PrompterWindow window)
        {
            // Every named element is registered in this one scope. The scope is attached to the
            // window and completed only after the whole tree is built, at the end of this method.
            var nameScope = new NameScope();

            // The title is still set on the platform window even though there is no title bar to
            // show it.
            window.Title = "SolreDex";
            // 720×200 is only the starting size. With manual sizing, long script text never
            // enlarges the window; text taller than the viewport is clipped by the canvas.
            window.Width = 720;
            window.Height = 200;
            // Minimum and maximum sizes bound user resizing. The 720×200 default lies inside both
            // limits.
            window.MinWidth = 340;
            // At the 130 px minimum height, the viewport's fade stops give 13 px of fade at the
            // top (0.1 × 130) and about 23 px at the bottom (0.18 × 130 = 23.4). The viewport
            // fills the whole window height.
            window.MinHeight = 130;
            // The 1600 px width cap also bounds how wide ScriptText can wrap, since the canvas it
            // sits on is only as wide as the window.
            window.MaxWidth = 1600;
            // At the 900 px maximum height the same stops give 90 px of top fade and 162 px of
            // bottom fade (0.18 × 900).
            window.MaxHeight = 900;
            // With no system decorations there is no title bar or frame. Moving and resizing the
            // window has to be handled by the window's own code.
            window.SystemDecorations = SystemDecorations.None;
            // A transparent level hint, together with the transparent Background on the next line,
            // lets the desktop show through outside the backdrop's rounded corners. The platform
            // uses the hint only if it supports that level.
            window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            // Without a transparent window Background, the square window area would paint behind
            // the 16 px rounded corners of the backdrop and the viewport.
            window.Background = Brushes.Transparent;
            // Topmost keeps the prompter above other windows, such as a running slideshow, while
            // the presenter reads from it.
            window.Topmost = true;
            // With no taskbar entry, the window is reached through its own controls and the
            // shortcuts named in the button tooltips, such as Ctrl+Alt+H.
            window.ShowInTaskbar = false;
            // Showing the window does not activate it, so the prompter appearing does not take
            // keyboard focus from the presenter's current application.
            window.ShowActivated = false;
            // Resizing stays enabled even without a frame. The ResizeGrip drawn in the
            // bottom-right corner is the visible cue for it.
            window.CanResize = true;
            // Manual startup location and manual sizing leave the window's position and size to
            // code rather than to the content.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.SizeToContent = SizeToContent.Manual;

            // Styles go onto the window before any content exists. Each element is styled once it
            // is attached under the window, so building the tree after this is safe.
            AddStyles(window.Styles);

            // The backdrop is a separate layer from the text so its Opacity dims only the panel;
            // putting this opacity on the viewport would fade the script text as well.
            var backdrop = Named(nameScope, "Backdrop", new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = Brushes.Black,
                Opacity = 0.72
            });

            // The opacity mask fades the script in at the top and out at the bottom. The stops are
            // relative to the viewport height. At the default height of 200, text fades over the
            // top 20 px (0 to 0.1) and over the bottom 36 px (0.82 to 1), and is fully drawn in
            // between.
            var viewport = Named(nameScope, "Viewport", new Border
            {
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true,
                OpacityMask = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromUInt32(0u), 0),
                        new GradientStop(Colors.Black, 0.1),
                        new GradientStop(Colors.Black, 0.82),
                        new GradientStop(Color.FromUInt32(0u), 1)
                    }
                },
                Child = Named(nameScope, "TextCanvas", new Canvas
                {
                    ClipToBounds = true,
                    Children =
                    {
                        Named(nameScope, "ScriptText", new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = Brush(uint.MaxValue),
                            FontSize = 30,
                            [Canvas.LeftProperty] = 28d,
                            [Canvas.TopProperty] = 0d
                        })
                    }
                })
            });

            // The countdown overlay starts hidden, with its text preset to "3" as the first count
            // shown.
            var countdownOverlay = Named(nameScope, "CountdownOverlay", new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = Brush(2348810240u),
                IsVisible = false,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 2,
                    Children =
                    {
                        Named(nameScope, "CountdownText", new TextBlock
                        {
                            FontSize = 84,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brush(uint.MaxValue),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Text = "3"
                        })
                    }
                }
            });

            // The beam starts hidden and empty. Its bars are added in the loop below, before it is
            // placed in the status group.
            var levelBeam = Named(nameScope, "LevelBeam", new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Five equal level bars are added in order. Code that drives them by child index
            // depends on this count and order.
            for (var i = 0; i < 5; i++)
            {
                // Each bar is 3×10 with a 1.5 radius, which is half its width, so both ends are
                // fully round. Five bars and four 2 px gaps make the beam 5 × 3 + 4 × 2 = 23 px
                // wide.
                levelBeam.Children.Add(new Border
                {
                    Width = 3,
                    Height = 10,
                    CornerRadius = new CornerRadius(1.5),
                    Background = Brush(654311423u)
                });
            }

            // The control bar itself is anonymous; only its children are looked up by name. It
            // sits top-right with a 10 px margin and holds, left to right, the countdown chip, the
            // status group and PanelControls. PanelControls starts at opacity 0 with hit testing
            // off, so its buttons can't be clicked while invisible.
            var controlBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10),
                Children =
                {
                    Named(nameScope, "CountdownChip", new Button
                    {
                        Classes = { "countdown" },
                        IsVisible = false,
                        [ToolTip.TipProperty] = "This month's free minutes are almost used up. Click to see your plan.",
                        Content = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 4,
                            Children =
                            {
                                new Path
                                {
                                    // Geometry.Parse reads path markup in which M moves, L draws a
                                    // line and C draws a cubic curve. The figure fits the 8×10 box
                                    // given by Width and Height.
                                    Data = Geometry.Parse("M0,0 L8,0 M0,10 L8,10 M1,0 C1,3 7,4 7,5 C7,6 1,7 1,10 M7,0 C7,3 1,4 1,5 C1,6 7,7 7,10"),
                                    Stroke = Brush(4294942474u),
                                    StrokeThickness = 1.2,
                                    Width = 8,
                                    Height = 10,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                Named(nameScope, "CountdownChipText", new TextBlock
                                {
                                    FontSize = 10,
                                    FontWeight = FontWeight.Medium,
                                    Foreground = Brush(3019898879u),
                                    VerticalAlignment = VerticalAlignment.Center
                                })
                            }
                        }
                    }),
                    new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        Background = Brush(2148865301u),
                        Padding = new Thickness(8, 4, 8, 4),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            Children =
                            {
                                Named(nameScope, "DebugBadge", new Border
                                {
                                    CornerRadius = new CornerRadius(8),
                                    Background = Brush(3774823216u),
                                    Padding = new Thickness(6, 2, 6, 2),
                                    IsVisible = false,
                                    Child = new TextBlock
                                    {
                                        Text = "DEBUG — VISIBLE IN RECORDINGS",
                                        FontSize = 10,
                                        FontWeight = FontWeight.Bold,
                                        Foreground = Brush(uint.MaxValue)
                                    }
                                }),
                                levelBeam,
                                Named(nameScope, "StatusDot", new Ellipse
                                {
                                    Width = 8,
                                    Height = 8,
                                    Fill = Brush(4294942474u),
                                    VerticalAlignment = VerticalAlignment.Center
                                }),
                                Named(nameScope, "StatusLabel", new TextBlock
                                {
                                    Text = "paused",
                                    FontSize = 10,
                                    FontWeight = FontWeight.Medium,
                                    Foreground = Brush(2365587455u),
                                    VerticalAlignment = VerticalAlignment.Center
                                })
                            }
                        }
                    },
                    Named(nameScope, "PanelControls", new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Opacity = 0,
                        IsHitTestVisible = false,
                        VerticalAlignment = VerticalAlignment.Center,
                        Transitions = new Avalonia.Animation.Transitions
                        {
                            new Avalonia.Animation.DoubleTransition
                            {
                                // Opacity changes on the control group animate over 150 ms.
                                Property = Visual.OpacityProperty,
                                Duration = TimeSpan.FromMilliseconds(150)
                            }
                        },
                        Children =
                        {
                            Named(nameScope, "PlayButton", new Button
                            {
                                Classes = { "hud", "play" },
                                [ToolTip.TipProperty] = "Start scrolling  (Ctrl+Alt+P)",
                                Content = new Panel
                                {
                                    Children =
                                    {
                                        Named(nameScope, "PlayIcon", new Path
                                        {
                                            Data = Geometry.Parse("M0,0 L6,4 L0,8 Z"),
                                            Width = 6,
                                            Height = 8,
                                            Margin = new Thickness(1.5, 0, 0, 0)
                                        }),
                                        Named(nameScope, "PauseIcon", new Path
                                        {
                                            Data = Geometry.Parse("M1,0 L1,8 M5.5,0 L5.5,8"),
                                            Width = 6.5,
                                            Height = 8,
                                            IsVisible = false
                                        })
                                    }
                                }
                            }),
                            Named(nameScope, "ScriptsButton", new Button
                            {
                                Classes = { "hud" },
                                [ToolTip.TipProperty] = "Scripts: edit or switch script",
                                Content = new Path
                                {
                                    Data = Geometry.Parse("M1,0.5 L5.5,0.5 L8.5,3.5 L8.5,10.5 L1,10.5 Z M5.5,0.5 L5.5,3.5 L8.5,3.5 M3,6 L6.5,6 M3,8.2 L6.5,8.2"),
                                    Width = 9.5,
                                    Height = 11,
                                    StrokeThickness = 1.3,
                                    StrokeJoin = PenLineJoin.Round
                                }
                            }),
                            Named(nameScope, "StyleButton", new Button
                            {
                                Classes = { "hud" },
                                [ToolTip.TipProperty] = "Text size, color and panel opacity",
                                Content = new TextBlock
                                {
                                    Text = "Aa",
                                    FontSize = 10,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = Brush(3875536895u),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 0, 1)
                                }
                            }),
                            Named(nameScope, "MenuButton", new Button
                            {
                                Classes = { "hud" },
                                [ToolTip.TipProperty] = "SolreDex menu",
                                Content = new Path
                                {
                                    Data = Geometry.Parse("M1,4 L1.01,4 M5,4 L5.01,4 M9,4 L9.01,4"),
                                    Width = 10,
                                    Height = 8,
                                    StrokeThickness = 2.4
                                }
                            }),
                            Named(nameScope, "HideButton", new Button
                            {
                                Classes = { "hud" },
                                [ToolTip.TipProperty] = "Hide prompter  (Ctrl+Alt+H)",
                                Content = new Path
                                {
                                    Data = Geometry.Parse("M0,0 L7,7 M7,0 L0,7"),
                                    Width = 7,
                                    Height = 7
                                }
                            })
                        }
                    })
                }
            };

            // The slide chip starts hidden, with the counter at "1/1" and the sync label at
            // "Manual", until slide navigation is in use.
            var slideChip = Named(nameScope, "SlideChip", new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brush(352321535u),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10),
                IsVisible = false,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Named(nameScope, "PrevSlideButton", new Button
                        {
                            Classes = { "chip" },
                            [ToolTip.TipProperty] = "Previous slide",
                            Content = new Path
                            {
                                Data = Geometry.Parse("M4,0 L0,4 L4,8"),
                                Width = 4,
                                Height = 8
                            }
                        }),
                        Named(nameScope, "SlideCounter", new TextBlock
                        {
                            Text = "1/1",
                            FontSize = 10,
                            FontWeight = FontWeight.SemiBold,
                            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                            Foreground = Brush(3657433087u),
                            VerticalAlignment = VerticalAlignment.Center
                        }),
                        Named(nameScope, "NextSlideButton", new Button
                        {
                            Classes = { "chip" },
                            [ToolTip.TipProperty] = "Next slide",
                            Content = new Path
                            {
                                Data = Geometry.Parse("M0,0 L4,4 L0,8"),
                                Width = 4,
                                Height = 8
                            }
                        }),
                        Named(nameScope, "SlideTitleText", new TextBlock
                        {
                            FontSize = 10,
                            FontWeight = FontWeight.Medium,
                            Foreground = Brush(2365587455u),
                            MaxWidth = 140,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            VerticalAlignment = VerticalAlignment.Center,
                            IsVisible = false
                        }),
                        Named(nameScope, "SyncDot", new Ellipse
                        {
                            Width = 6,
                            Height = 6,
                            Fill = Brush(2164260863u),
                            VerticalAlignment = VerticalAlignment.Center
                        }),
                        Named(nameScope, "SyncLabel", new TextBlock
                        {
                            Text = "Manual",
                            FontSize = 10,
                            FontWeight = FontWeight.Medium,
                            Foreground = Brush(2365587455u),
                            VerticalAlignment = VerticalAlignment.Center
                        })
                    }
                }
            });

            // Notices stack from the bottom center. Both start hidden, and when both are shown the
            // share notice sits above the plan notice.
            var notices = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(10),
                Spacing = 6,
                Children =
                {
                    Named(nameScope, "ShareNotice", new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Background = Brush(3204448256u),
                        BorderBrush = Brush(1509938698u),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(10, 6, 10, 6),
                        IsVisible = false,
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                            Children =
                            {
                                new Path
                                {
                                    // Grid.Column is an attached property, set here through the
                                    // indexer initializer. Column 0 is Auto, so the icon takes its
                                    // 12 px plus an 8 px right margin; column 1 is star and gets
                                    // the rest for the text; column 2 is Auto and holds the close
                                    // button.
                                    [Grid.ColumnProperty] = 0,
                                    Data = Geometry.Parse("M1,6 C3,2 9,2 11,6 C9,10 3,10 1,6 Z M6,6 L6.01,6"),
                                    Stroke = Brush(4294956554u),
                                    StrokeThickness = 1.6,
                                    StrokeLineCap = PenLineCap.Round,
                                    Width = 12,
                                    Height = 12,
                                    Margin = new Thickness(0, 0, 8, 0),
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                Named(nameScope, "ShareNoticeText", new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "notice" }
                                }),
                                Named(nameScope, "ShareNoticeClose", new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "dismiss" },
                                    Margin = new Thickness(8, 0, 0, 0),
                                    Content = new Path
                                    {
                                        Data = Geometry.Parse("M0,0 L6,6 M6,0 L0,6"),
                                        Width = 6,
                                        Height = 6
                                    }
                                })
                            }
                        }
                    }),
                    Named(nameScope, "PlanNotice", new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Background = Brush(3204448256u),
                        BorderBrush = Brush(1496376985u),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(10, 6, 10, 6),
                        IsVisible = false,
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                            Children =
                            {
                                new Path
                                {
                                    // This grid has four columns: icon, text, the Upgrade button
                                    // and the close button. While the Upgrade button is hidden it
                                    // has no size, so its Auto column takes no width and the close
                                    // button sits right after the text.
                                    [Grid.ColumnProperty] = 0,
                                    Data = Geometry.Parse("M2,0 L10,0 M2,12 L10,12 M3,0 C3,4 9,5 9,7 C9,9 3,9 3,12 M9,0 C9,4 3,5 3,7 C3,9 9,9 9,12"),
                                    Stroke = Brush(4281394841u),
                                    StrokeThickness = 1.4,
                                    StrokeLineCap = PenLineCap.Round,
                                    Width = 12,
                                    Height = 12,
                                    Margin = new Thickness(0, 0, 8, 0),
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                Named(nameScope, "PlanNoticeText", new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "notice" }
                                }),
                                Named(nameScope, "SeeProButton", new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "seePro" },
                                    Content = "Upgrade",
                                    Margin = new Thickness(8, 0, 0, 0),
                                    IsVisible = false
                                }),
                                Named(nameScope, "PlanNoticeClose", new Button
                                {
                                    [Grid.ColumnProperty] = 3,
                                    Classes = { "dismiss" },
                                    Margin = new Thickness(8, 0, 0, 0),
                                    Content = new Path
                                    {
                                        Data = Geometry.Parse("M0,0 L6,6 M6,0 L0,6"),
                                        Width = 6,
                                        Height = 6
                                    }
                                })
                            }
                        }
                    })
                }
            };

            // The style strip starts hidden. Its bottom row also starts hidden and is empty here.
            var styleStrip = Named(nameScope, "StyleStrip", new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Brush(3758096384u),
                BorderBrush = Brush(536870911u),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 4, 14, 4),
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsVisible = false,
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        Named(nameScope, "StyleRowTop", new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 18,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children =
                            {
                                Named(nameScope, "SizeGroup", new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    [ToolTip.TipProperty] = "Text size",
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The small 9 px "A" and the large 14 px "A" on either
                                            // side of the size slider show which end shrinks or
                                            // enlarges the text. The slider runs from 16 to 64,
                                            // and the default size of 30 used by ScriptText and
                                            // the settings lies inside that range.
                                            Text = "A",
                                            FontSize = 9,
                                            FontWeight = FontWeight.SemiBold,
                                            Foreground = Brush(3019898879u),
                                            VerticalAlignment = VerticalAlignment.Center
                                        },
                                        Named(nameScope, "StyleSizeSlider", new Slider
                                        {
                                            Minimum = 16,
                                            Maximum = 64,
                                            Width = 110,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }),
                                        new TextBlock
                                        {
                                            Text = "A",
                                            FontSize = 14,
                                            FontWeight = FontWeight.SemiBold,
                                            Foreground = Brush(3019898879u),
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }),
                                Named(nameScope, "SwatchRow", new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 7,
                                    VerticalAlignment = VerticalAlignment.Center
                                }),
                                Named(nameScope, "OpacityGroup", new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    [ToolTip.TipProperty] = "Panel opacity",
                                    Children =
                                    {
                                        new Ellipse
                                        {
                                            // The dashed outline circle and the filled circle on
                                            // either side of the opacity slider mark its faint and
                                            // solid ends. The slider runs from 0.15 to 1, and the
                                            // backdrop's starting 0.72, also the settings default,
                                            // lies inside it; the slider can't take the panel
                                            // below 0.15.
                                            Width = 11,
                                            Height = 11,
                                            Stroke = Brush(3019898879u),
                                            StrokeThickness = 1.3,
                                            StrokeDashArray = new AvaloniaList<double> { 1.2, 1.4 },
                                            VerticalAlignment = VerticalAlignment.Center
                                        },
                                        Named(nameScope, "StyleOpacitySlider", new Slider
                                        {
                                            Minimum = 0.15,
                                            Maximum = 1,
                                            Width = 100,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }),
                                        new Ellipse
                                        {
                                            Width = 11,
                                            Height = 11,
                                            Fill = Brush(3019898879u),
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                })
                            }
                        }),
                        Named(nameScope, "StyleRowBottom", new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 0, 0, 4),
                            IsVisible = false
                        })
                    }
                }
            });

            // These resource overrides apply only inside the style strip. They resize the theme's
            // slider thumb and track there without changing sliders anywhere else in the app.
            var stripResources = (ResourceDictionary)styleStrip.Resources;
            // These keys have to match the names the slider theme looks up, character for
            // character. A key the theme never reads is simply unused and raises no error.
            stripResources.Add("SliderHorizontalHeight", GripGrab);
            stripResources.Add("SliderHorizontalThumbWidth", 14d);
            stripResources.Add("SliderHorizontalThumbHeight", 14d);
            // A corner radius of 7, half the 14 px thumb width and height, turns the thumb into a
            // circle.
            stripResources.Add("SliderThumbCornerRadius", new CornerRadius(7));
            // The track is 3 px high, much thinner than the 14 px thumb that rides on it.
            stripResources.Add("SliderTrackThemeHeight", 3d);
            // Deferred entries are built by the given method the first time they are looked up,
            // not while the tree is being populated.
            stripResources.AddDeferred("SliderTrackFill", BuildSliderTrackFill);
            // Normal, pointer-over and pressed fills each have their own key. Overriding all three
            // keeps the track from switching back to the theme's fill on hover or press.
            stripResources.AddDeferred("SliderTrackFillPointerOver", BuildSliderTrackFillPointerOver);
            stripResources.AddDeferred("SliderTrackFillPressed", BuildSliderTrackFillPressed);

            // The grip is invisible and ignores the pointer until it is revealed, like the panel
            // controls. Its three diagonals are spaced at thirds of its 11 px size: 11 / 3 ≈ 3.67
            // and 22 / 3 ≈ 7.33.
            var resizeGrip = Named(nameScope, "ResizeGrip", new Path
            {
                Width = 11,
                Height = 11,
                Margin = new Thickness(0, 0, 7, 7),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Stroke = Brush(3019898879u),
                StrokeThickness = 1.5,
                StrokeLineCap = PenLineCap.Round,
                Opacity = 0,
                IsHitTestVisible = false,
                Data = Geometry.Parse("M0,11 L11,0 M3.67,11 L11,3.67 M7.33,11 L11,7.33")
            });

            // The order of children is the drawing order. The backdrop is painted first and the
            // resize grip last, so the overlays, bars and notices sit above the scrolling text.
            // Reordering this list changes what covers what.
            window.Content = Named(nameScope, "Root", new Grid
            {
                Background = Brushes.Transparent,
                Children =
                {
                    backdrop,
                    viewport,
                    countdownOverlay,
                    controlBar,
                    slideChip,
                    notices,
                    styleStrip,
                    resizeGrip
                }
            });

            // Attaching the scope to the window before completing it lets name lookups from the
            // window resolve against this scope. Complete must come after the last Named call.
            NameScope.SetNameScope(window, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Window-level styles for the button classes hud, play, swatch, chip, dismiss, seePro and
        /// countdown, and for notice text. Each class gets its base look first and its state
        /// overrides after it.
        /// </summary>
        private static void AddStyles(Styles styles)
        {
            // A hud button is a 22 px circle: the corner radius of 11 is half its width and
            // height. Zero padding and border leave the whole circle to the centered icon.
            AddStyle(styles, x => x.OfType<Button>().Class("hud"),
                Set(Layoutable.WidthProperty, 22d),
                Set(Layoutable.HeightProperty, 22d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(11)),
                Set(TemplatedControl.BackgroundProperty, Brush(452984831u)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // On hover and press the template's named content presenter paints the button, so
            // these states are styled on PART_ContentPresenter. Setting Button.Background alone
            // would not change them.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(1040187391u)));
            // Pressing happens while the pointer is over the button, so both the hover and pressed
            // rules match. This rule is added after the hover rule, so the pressed color wins
            // during a press.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(1392508927u)));
            // Descendant matches any Path anywhere in a hud button's content, so every icon gets
            // this stroke without setting it on each Path. Values set directly on an element
            // outrank style values, so the ScriptsButton's local 1.3 and the MenuButton's 2.4
            // thickness are kept over this 1.8.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Descendant().OfType<Path>(),
                Set(Shape.StrokeProperty, Brush(3875536895u)),
                Set(Shape.StrokeThicknessProperty, 1.8),
                Set(Shape.StrokeLineCapProperty, PenLineCap.Round));
            // The selected class gives a hud button a persistent background. The style after it
            // still changes the hover color while the button stays selected.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class("selected"),
                Set(TemplatedControl.BackgroundProperty, Brush(1392508927u)));
            // This rule comes after both the plain hover and pressed rules. A selected button
            // under the pointer gets this color, and because a pressed button is also under the
            // pointer, it shows the same color while pressed.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(1728053247u)));

            // Swatch buttons are styled here, but none are created in this tree. SwatchRow starts
            // empty and is filled elsewhere.
            AddStyle(styles, x => x.OfType<Button>().Class("swatch"),
                Set(Layoutable.WidthProperty, 20d),
                Set(Layoutable.HeightProperty, 20d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(Layoutable.MinHeightProperty, 0d),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // The swatch button's own Background is transparent, so this hover tint appears only
            // on the presenter behind the swatch content.
            AddStyle(styles, x => x.OfType<Button>().Class("swatch").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(654311423u)));
            // Added after the hover rule, so the stronger pressed tint wins while both states
            // hold.
            AddStyle(styles, x => x.OfType<Button>().Class("swatch").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(1090519039u)));

            // The play styles are added after the general hud styles. For equally specific
            // selectors the later style wins, so the play button keeps its own colors over the hud
            // ones.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class("play"),
                Set(TemplatedControl.BackgroundProperty, Brush(3643860633u)));
            // The play button's hover color is the same value used for the Upgrade button's
            // background. Its pressed color on the next rule equals the Upgrade button's pressed
            // color, so the two accent buttons react alike.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class("play").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(4281394841u)));
            // Added last of the play state rules, so a press shows this color even though hover
            // also applies.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class("play").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(4280863109u)));
            // The play and pause icons are filled as well as stroked, so the triangle of the play
            // icon appears solid.
            AddStyle(styles, x => x.OfType<Button>().Class("hud").Class("play").Descendant().OfType<Path>(),
                Set(Shape.StrokeProperty, Brush(3640655872u)),
                Set(Shape.FillProperty, Brush(3640655872u)),
                Set(Shape.StrokeThicknessProperty, 2d),
                Set(Shape.StrokeJoinProperty, PenLineJoin.Round));

            // A chip button is a 16 px transparent square, larger than the 4×8 arrows of the
            // previous and next slide buttons it holds.
            AddStyle(styles, x => x.OfType<Button>().Class("chip"),
                Set(Layoutable.WidthProperty, 16d),
                Set(Layoutable.HeightProperty, 16d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // Keeping the presenter transparent on hover overrides any hover background from the
            // button theme, so no box appears around the arrows.
            AddStyle(styles, x => x.OfType<Button>().Class("chip").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brushes.Transparent));
            // Stroke for the arrows. The round caps and joins keep the arrow's bend smooth at 1.8
            // px.
            AddStyle(styles, x => x.OfType<Button>().Class("chip").Descendant().OfType<Path>(),
                Set(Shape.StrokeProperty, Brush(3439329279u)),
                Set(Shape.StrokeThicknessProperty, 1.8),
                Set(Shape.StrokeLineCapProperty, PenLineCap.Round),
                Set(Shape.StrokeJoinProperty, PenLineJoin.Round));
            // Disabled chip buttons dim only their arrow, which shows an unavailable previous or
            // next step at either end of the slides.
            AddStyle(styles, x => x.OfType<Button>().Class("chip").Class(":disabled").Descendant().OfType<Path>(),
                Set(Shape.StrokeProperty, Brush(1090519039u)));
            // Also clears the presenter background for a disabled chip, so no theme background
            // appears behind a dimmed arrow.
            AddStyle(styles, x => x.OfType<Button>().Class("chip").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brushes.Transparent));

            // Close buttons on the notices are 16 px transparent squares. Only the 6×6 cross
            // inside them is painted.
            AddStyle(styles, x => x.OfType<Button>().Class("dismiss"),
                Set(Layoutable.WidthProperty, 16d),
                Set(Layoutable.HeightProperty, 16d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            // Hover stays transparent, as with the chips, so only the cross shows under the
            // pointer.
            AddStyle(styles, x => x.OfType<Button>().Class("dismiss").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brushes.Transparent));
            // Stroke for the close crosses on both notices. The crosses have no Stroke of their
            // own, so this rule is what makes them visible.
            AddStyle(styles, x => x.OfType<Button>().Class("dismiss").Descendant().OfType<Path>(),
                Set(Shape.StrokeProperty, Brush(2583691263u)),
                Set(Shape.StrokeThicknessProperty, 1.6),
                Set(Shape.StrokeLineCapProperty, PenLineCap.Round));

            // MinHeight is set to 0 so the theme's minimum button height does not make the small
            // Upgrade button taller than its padding and text require.
            AddStyle(styles, x => x.OfType<Button>().Class("seePro"),
                Set(TemplatedControl.FontSizeProperty, 11d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Set(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                Set(Layoutable.MinHeightProperty, 0d),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.BackgroundProperty, Brush(4281394841u)),
                Set(TemplatedControl.ForegroundProperty, Brushes.Black),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Hover also sets Foreground on the presenter, so the Upgrade text stays black
            // whatever foreground the theme gives a hovered button.
            AddStyle(styles, x => x.OfType<Button>().Class("seePro").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(4283624361u)),
                Set(ContentPresenter.ForegroundProperty, Brushes.Black));
            // Press repeats the black foreground for the same reason and uses the same pressed
            // color as the play button.
            AddStyle(styles, x => x.OfType<Button>().Class("seePro").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(4280863109u)),
                Set(ContentPresenter.ForegroundProperty, Brushes.Black));

            // At rest the countdown chip uses the same background value as the status group's
            // border in the control bar, so the two match side by side.
            AddStyle(styles, x => x.OfType<Button>().Class("countdown"),
                Set(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                Set(Layoutable.MinHeightProperty, 0d),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.BackgroundProperty, Brush(2148865301u)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Only hover gets its own presenter color. There is no pressed rule for this class.
            AddStyle(styles, x => x.OfType<Button>().Class("countdown").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Brush(2686854694u)));

            // Notice text wraps inside the star column of its grid. That column gets the width
            // left over after the icon and buttons, so long messages grow taller rather than
            // wider.
            AddStyle(styles, x => x.OfType<TextBlock>().Class("notice"),
                Set(TextBlock.FontSizeProperty, 11d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Brush(3875536895u)),
                Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        }
    }
}
