using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxviNor;

/// <summary>
/// When the system drops menus right-aligned, context menus and tooltips
/// open to the left of the cursor, which cuts off the start of long item
/// text (a full file path).
/// 
/// Context menus are shifted right by their own width once laid out, so
/// their left edge lands on the cursor, as long as they still fit inside the
/// window's content. Menus are reused, so the offset is reset whenever a menu
/// opens or closes.
/// 
/// Tooltips are placed below the cursor, left-aligned to it.
/// 
/// Popups can also opt in to left-aligned drop-downs (LeftAligned) and to
/// submenus that open to the right (SubmenuRight).
/// </summary>
public static class MenuPlacement
{
    /// <summary>
    /// Vertical gap in device-independent units that keeps the tooltip clear of the cursor.
    /// </summary>
    private const double ToolTipCursorHeight = 20; // under mouse cursor

    /// <summary>
    /// Marks a ContextMenu whose Opened and Closed handlers are already attached, so they are never
    /// added twice.
    /// </summary>
    private static readonly DependencyProperty IsContextMenuAdjustedProperty =
        DependencyProperty.RegisterAttached("IsContextMenuAdjusted", typeof(bool), typeof(MenuPlacement),
            new PropertyMetadata(false));

    public static void EnableLeftAlignedContextMenus()
    {
        // A class handler sees ContextMenuOpening for every FrameworkElement in the app, so this
        // must be called only once.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.ContextMenuOpeningEvent,
            new ContextMenuEventHandler(OnContextMenuOpening));
    }

    /// <summary>
    /// Only takes effect when the system drops menus right-aligned
    /// (<see cref="SystemParameters.MenuDropAlignment"/>); otherwise tooltips
    /// keep their default placement.
    /// </summary>
    public static void EnableLeftAlignedToolTips()
    {
        // Read once at registration; a later change of the system setting leaves tooltips as they
        // were.
        if (!SystemParameters.MenuDropAlignment)
        {
            return;
        }

        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            ToolTipService.ToolTipOpeningEvent,
            new ToolTipEventHandler(OnToolTipOpening));
    }

    private static void OnToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // The tooltip can be a plain string/object, not a ToolTip at all —
        // wrap it in a ToolTip so its placement can be set.
        if (ToolTipService.GetToolTip(element) is not ToolTip tooltip)
        {
            // SetCurrentValue stores the wrapper without replacing a binding; later openings find
            // a ToolTip and skip the wrapping.
            object? content = ToolTipService.GetToolTip(element);
            if (content is null)
            {
                return;
            }

            tooltip = new ToolTip { Content = content };
            element.SetCurrentValue(ToolTipService.ToolTipProperty, tooltip);
        }

        // Reassigned on each opening; the mouse position is read when the placement is computed.
        tooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            PlaceToolTip(element);

        tooltip.Placement = PlacementMode.Custom;
    }

    private static CustomPopupPlacement[] PlaceToolTip(FrameworkElement element)
    {
        // Left edge at the cursor, just below it, relative to the element's
        // top-left corner.
        Point mouse = Mouse.GetPosition(element);
        // Example: cursor at (50, 10) inside the element puts the tooltip's top-left at (50, 30).
        return new[]
        {
            new CustomPopupPlacement(
                new Point(mouse.X, mouse.Y + ToolTipCursorHeight),
                PopupPrimaryAxis.Horizontal),
        };
    }

    private static void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Checked on every opening, unlike tooltips, so a change of the system setting takes
        // effect for menus.
        if (!SystemParameters.MenuDropAlignment)
        {
            return;
        }

        if (sender is not FrameworkElement element)
        {
            return;
        }

        // Elements with no ContextMenu of their own are left alone.
        if (element.ContextMenu is not { } menu)
        {
            return;
        }

        // _openPoint is the window-relative mouse position the HorizontalOffset
        // is resolved against after the menu's already open — captured here,
        // at the moment it actually opens.
        _openWindow = Window.GetWindow(element);
        _openPoint = _openWindow is null ? new Point() : Mouse.GetPosition(_openWindow);

        // ContextMenus are reused — one cached instance per element — so the
        // Opened/Closed handlers are attached only once per menu, tracked on
        // the menu itself rather than a parallel collection.
        if ((bool)menu.GetValue(IsContextMenuAdjustedProperty))
        {
            return;
        }

        menu.SetValue(IsContextMenuAdjustedProperty, true);
        menu.Opened += OnContextMenuOpened;
        menu.Closed += OnContextMenuClosed;
    }

    // Once the menu is laid out, shift it right by its own width so its left
    // edge sits at the cursor — unless it would then run past the window
    // content's right edge.
    private static void OnContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        // Clears any offset from an earlier opening. The width check waits until Loaded priority,
        // when ActualWidth reflects the laid-out menu.
        menu.HorizontalOffset = 0;
        _ = menu.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The menu may have closed before this deferred call runs.
            if (!menu.IsOpen)
            {
                return;
            }

            // With no window content to measure, the width is infinite and the shift always
            // applies.
            double availableWidth = (_openWindow?.Content as FrameworkElement)?.ActualWidth ?? double.PositiveInfinity;
            // Example: cursor at x=600, menu 250 wide, content 800 wide: 850 > 800, so the menu
            // stays opening left of the cursor.
            if (_openPoint.X + menu.ActualWidth <= availableWidth)
            {
                menu.HorizontalOffset = menu.ActualWidth;
            }
        });
    }

    private static void OnContextMenuClosed(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            // Reset on close too, so a reused menu never opens with a stale shift.
            menu.HorizontalOffset = 0;
        }
    }

    public static bool GetLeftAligned(DependencyObject element) => (bool)element.GetValue(LeftAlignedProperty);
    public static void SetLeftAligned(DependencyObject element, bool value) => element.SetValue(LeftAlignedProperty, value);

    public static readonly DependencyProperty LeftAlignedProperty =
        DependencyProperty.RegisterAttached("LeftAligned", typeof(bool), typeof(MenuPlacement),
            new PropertyMetadata(false, OnLeftAlignedChanged));

    private static void OnLeftAlignedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only Popups react; on any other element the value is stored with no effect.
        if (d is not Popup popup)
        {
            return;
        }

        // true: prefer the popup's top-left corner to sit right at the
        // toggle's bottom-left corner, so their left edges align exactly.

        // false: hand back the natural Placement="Bottom" behaviour.
        if ((bool)e.NewValue)
        {
            popup.CustomPopupPlacementCallback = PlaceBelowLeftAligned;
            popup.Placement = PlacementMode.Custom;
        }
        else
        {
            popup.CustomPopupPlacementCallback = null;
            popup.Placement = PlacementMode.Bottom;
        }
    }

    public static bool GetSubmenuRight(DependencyObject element) => (bool)element.GetValue(SubmenuRightProperty);
    public static void SetSubmenuRight(DependencyObject element, bool value) => element.SetValue(SubmenuRightProperty, value);

    public static readonly DependencyProperty SubmenuRightProperty =
        DependencyProperty.RegisterAttached("SubmenuRight", typeof(bool), typeof(MenuPlacement),
            new PropertyMetadata(false, OnSubmenuRightChanged));

    private static void OnSubmenuRightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Popup popup)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            // The lambda captures the popup so the placement can find its target's window.
            popup.CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
                PlaceSubmenu(popup, popupSize, targetSize);
            popup.Placement = PlacementMode.Custom;
        }
        else
        {
            // Back to the plain Placement="Right" behaviour.
            popup.CustomPopupPlacementCallback = null;
            popup.Placement = PlacementMode.Right;
        }
    }

    private static Point _openPoint;
    private static Window? _openWindow;

    // Opens the submenu to the right of its parent item, or to the left when
    // it would run past the window content's right edge.
    private static CustomPopupPlacement[] PlaceSubmenu(Popup popup, Size popupSize, Size targetSize)
    {
        // The right placement overlaps the parent item by 1 unit and starts 5 units above it; the
        // left placement mirrors it.
        var rightPlacement = new CustomPopupPlacement(
            new Point(targetSize.Width - 1, -5),
            PopupPrimaryAxis.Vertical);
        var leftPlacement = new CustomPopupPlacement(
            new Point(-popupSize.Width + 1, -5),
            PopupPrimaryAxis.Vertical);

        bool fitsRight = true;
        // With no target or window to measure against, fitsRight stays true and the right side is
        // tried first.
        if ((popup.PlacementTarget ?? popup.Parent as UIElement) is FrameworkElement target
            && Window.GetWindow(target) is { } window)
        {
            double availableWidth = (window.Content as FrameworkElement)?.ActualWidth ?? window.ActualWidth;
            Point targetOrigin = target.TranslatePoint(new Point(0, 0), window);
            // Example: target at x=300, 200 wide, popup 250 wide: 300 + 199 + 250 = 749, which
            // fits in 800.
            fitsRight = targetOrigin.X + targetSize.Width - 1 + popupSize.Width <= availableWidth;
        }

        // Both placements are returned; WPF tries them in order and falls back to the second when
        // the first goes off screen.
        return fitsRight
            ? new[] { rightPlacement, leftPlacement }
            : new[] { leftPlacement, rightPlacement };
    }

    /// <summary>
    /// Example: a 120-wide, 24-high toggle with a 200-wide popup gives the fallback point (-80,
    /// 24).
    /// </summary>
    private static CustomPopupPlacement[] PlaceBelowLeftAligned(Size popupSize, Size targetSize, Point offset)
    {
        // Point's x = 0 relative to the placement target's top-left corner
        // (the toggle's own top-left), y = the target's height, so the
        // popup's top-left corner sits at the toggle's bottom-left corner;
        // right-aligned below it as the fallback.
        return new[]
        {
            new CustomPopupPlacement(
                new Point(0, targetSize.Height),
                PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(
                new Point(targetSize.Width - popupSize.Width, targetSize.Height),
                PopupPrimaryAxis.Horizontal),
        };
    }
}
