/*
 * Lays out launcher items as a virtualized grid of equal-width tiles, or as full-width list rows,
 * and scrolls them vertically through IScrollInfo. BuildLayout stores one content-coordinate
 * rectangle per item in _bounds. It rebuilds them only when the width, the mode or the item count
 * changes. MeasureOverride picks the items within the viewport plus one row of buffer, recycles
 * containers outside that band, realizes the missing ones in index order and measures each to its
 * rectangle. ArrangeOverride shifts the rectangles up by the offset, and every offset change
 * re-runs measure so the realized set follows the scroll position.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace NorroTia.App.Windows;

/// <summary>启动器面板里的一节：分隔线加标题的一行，不是软件。</summary>
internal sealed record LauncherPanelSection(string Name)
{
    public bool IsSection => true;
}

/// <summary>
/// 启动器的磁贴布局：宽度能放下几列就排几列，每列一样宽，行高固定。
/// 它是 VirtualizingPanel，自己管容器的建造和回收。
/// </summary>
public sealed class LauncherGridPanel : VirtualizingPanel, IScrollInfo
{
    internal const double TileWidth = 110;
    internal const double TileHeight = 95;

    /// <summary>列表模式下一行的高度。</summary>
    internal const double ListRowHeight = 46;
    private const double SectionHeight = 30;
    private const double ScrollLineHeight = 16;

    public static readonly DependencyProperty IsListModeProperty =
        DependencyProperty.Register(nameof(IsListMode), typeof(bool), typeof(LauncherGridPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public bool IsListMode
    {
        get => (bool)GetValue(IsListModeProperty);
        set => SetValue(IsListModeProperty, value);
    }

    // 布局几何：第 i 个条目占据 _bounds[i]，坐标是相对于内容顶端的，滚动以后再平移。
    private readonly List<Rect> _bounds = [];
    /// <summary>
    /// Widths are never negative, so -1 marks the layout stale and forces the next MeasureOverride
    /// to call BuildLayout.
    /// </summary>
    private double _layoutWidth = -1;
    private bool _layoutListMode;

    // 滚动状态。
    private Size _extent, _viewport;
    private double _offset;

    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => 0;
    public double VerticalOffset => _offset;
    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>排好的位置表：逻辑条目配着它的内容坐标。</summary>
    internal IEnumerable<(object Item, Rect Bounds)> ItemPositions()
    {
        var owner = ItemsControl.GetItemsOwner(this);
        if (owner is null) yield break;
        for (var i = 0; i < Math.Min(owner.Items.Count, _bounds.Count); i++)
            yield return (owner.Items[i], _bounds[i]);
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        _layoutWidth = -1; // 条目换了，下一次测量重排
        if (args.Action == NotifyCollectionChangedAction.Reset)
        {
            // On Reset every container is dropped, the geometry is cleared and scrolling returns
            // to the top.
            if (InternalChildren.Count > 0) RemoveInternalChildRange(0, InternalChildren.Count);
            _bounds.Clear();
            _offset = 0;
            ScrollOwner?.InvalidateScrollInfo();
        }
        else if (args.ItemUICount > 0 &&
            args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)
        {
            // Only containers that are already realized at the changed position are removed; the
            // next measure realizes whatever is visible again.
            RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        }
        else if (args.ItemUICount > 0 && args.Action == NotifyCollectionChangedAction.Move)
        {
            // A moved container is removed from its old slot; measure generates it again at its
            // new index if it is visible.
            RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
        }
        base.OnItemsChanged(sender, args);
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        if (owner is null)
            return default;

        // 宽度没有上限时按一个磁贴宽来算。
        var width = double.IsInfinity(availableSize.Width) ? TileWidth : Math.Max(0, availableSize.Width);
        if (_layoutWidth != width || _layoutListMode != IsListMode || _bounds.Count != owner.Items.Count)
            BuildLayout(owner, width);

        _viewport = new Size(width, double.IsInfinity(availableSize.Height) ? _extent.Height : Math.Max(0, availableSize.Height));
        // The extent may have shrunk after a rebuild, so the old offset is pulled back into the
        // valid scroll range.
        _offset = Math.Clamp(_offset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        ScrollOwner?.InvalidateScrollInfo();

        // 只保留可见行加一行缓冲的容器，滚出去的回收掉：几千条目的目录也只占几十个实体。
        var buffer = IsListMode ? ListRowHeight : TileHeight;
        var first = _offset - buffer;
        var last = _offset + ViewportHeight + buffer;
        var visible = new HashSet<int>();
        for (var i = 0; i < _bounds.Count; i++)
            if (_bounds[i].Bottom > first && _bounds[i].Top < last) visible.Add(i);

        // Walking backwards keeps the indices of children not yet visited stable while children
        // are removed.
        for (var child = InternalChildren.Count - 1; child >= 0; child--)
        {
            var position = new GeneratorPosition(child, 0);
            var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(position);
            var container = InternalChildren[child];
            if (itemIndex >= 0)
            {
                if (visible.Contains(itemIndex) || container.IsKeyboardFocusWithin)
                    continue;
                // 选中的条目留着：Layout 的键盘导航要先给它的容器聚焦才能切到下一个。
                if (container is ListBoxItem { IsSelected: true })
                    continue;
            }
            // A child whose position maps to no item is removed from the panel without going
            // through the generator.
            if (itemIndex >= 0)
            {
                if (ItemContainerGenerator is IRecyclingItemContainerGenerator recycling)
                    recycling.Recycle(position, 1);
                else
                    ItemContainerGenerator.Remove(position, 1);
            }
            RemoveInternalChildRange(child, 1);
        }

        // Items are realized in ascending order so the order of the children matches the order of
        // the items.
        foreach (var itemIndex in visible.Order())
        {
            var position = ItemContainerGenerator.GeneratorPositionFromIndex(itemIndex);
            // Offset 0 means the item is already realized at child Index. Otherwise the item
            // follows child Index, so it goes in at Index+1. With nothing realized before it,
            // Index is -1 and it goes in at child 0.
            var child = position.Offset == 0 ? position.Index : position.Index + 1;
            using (ItemContainerGenerator.StartAt(position, GeneratorDirection.Forward, true))
            {
                var container = (UIElement)ItemContainerGenerator.GenerateNext(out var isNew);
                // Containers that were already realized come back with isNew false and are already
                // children, so they are neither inserted nor prepared a second time.
                if (isNew || !InternalChildren.Contains(container))
                {
                    InsertInternalChild(child, container);
                    ItemContainerGenerator.PrepareItemContainer(container);
                }
            }
        }

        for (var child = 0; child < InternalChildren.Count; child++)
        {
            var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(child, 0));
            if (itemIndex >= 0 && itemIndex < _bounds.Count)
                InternalChildren[child].Measure(_bounds[itemIndex].Size);
        }
        // The panel reports the viewport as its size; the full content height reaches the
        // ScrollViewer only through ExtentHeight.
        return _viewport;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (var child = 0; child < InternalChildren.Count; child++)
        {
            var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(child, 0));
            if (itemIndex < 0 || itemIndex >= _bounds.Count)
                continue;
            var bounds = _bounds[itemIndex];
            // _bounds holds content coordinates; subtracting the offset places the container
            // inside the viewport.
            bounds.Offset(0, -_offset);
            InternalChildren[child].Arrange(bounds);
        }
        return finalSize;
    }

    private void BuildLayout(ItemsControl owner, double width)
    {
        _layoutWidth = width;
        _layoutListMode = IsListMode;
        _bounds.Clear();
        if (IsListMode)
        {
            // 列表模式：一行一个条目，占满整个宽度；分区标题的行矮一些。
            double row = 0;
            foreach (var item in owner.Items)
            {
                // List mode uses the same type test as grid mode, so a section never shares a row
                // with an item.
                var height = item is LauncherPanelSection ? SectionHeight : ListRowHeight;
                _bounds.Add(new Rect(0, row, width, height));
                row += height;
            }
            _extent = new Size(width, row);
            return;
        }
        // Example: a width of 350 gives (int)(350/110) = 3 columns of about 116.67 each. A width
        // of 80 still gives 1 column, 80 wide.
        var columns = Math.Max(1, (int)(width / TileWidth));
        var cellWidth = width / columns;
        var column = 0;
        double y = 0;
        foreach (var item in owner.Items)
        {
            if (item is LauncherPanelSection)
            {
                // A section that follows a partly filled row first closes that row, so each
                // section starts on a fresh line at column 0.
                if (column != 0) y += TileHeight;
                column = 0;
                _bounds.Add(new Rect(0, y, width, SectionHeight));
                y += SectionHeight;
                continue;
            }
            _bounds.Add(new Rect(column * cellWidth, y, cellWidth, TileHeight));
            if (++column == columns)
            {
                column = 0;
                y += TileHeight;
            }
        }
        // Example: 7 tiles in 3 columns leave y at 190 with column 1, so the extent is 190 + 95 =
        // 285.
        _extent = new Size(width, y + (column == 0 ? 0 : TileHeight));
    }

    protected override void BringIndexIntoView(int index)
    {
        if (index < 0 || index >= _bounds.Count)
            return;
        Reveal(_bounds[index]);
        // UpdateLayout runs the measure pass right away, so the container at the index exists once
        // the call returns.
        UpdateLayout();
    }

    private void Reveal(Rect bounds)
    {
        // Reveal scrolls as little as possible. An item taller than the viewport is aligned by its
        // top, because this branch returns first.
        if (bounds.Top < _offset)
        {
            SetVerticalOffset(bounds.Top);
            return;
        }
        if (bounds.Bottom > _offset + ViewportHeight)
            SetVerticalOffset(bounds.Bottom - ViewportHeight);
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        DependencyObject? current = visual;
        // Climbs from the visual to the ancestor that is a direct child of this panel, which is
        // the item container.
        while (current is not null && VisualTreeHelper.GetParent(current) != this)
            current = VisualTreeHelper.GetParent(current);
        if (current is not UIElement element)
            return Rect.Empty;
        // The container's child index is turned into an item index so the item's rectangle can be
        // found in _bounds.
        var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(InternalChildren.IndexOf(element), 0));
        if (itemIndex < 0 || itemIndex >= _bounds.Count)
            return Rect.Empty;
        Reveal(_bounds[itemIndex]);
        // 调用方拿的是内容坐标，滚动之后得平移进视口坐标，否则容器会停在看不见的地方。
        var result = _bounds[itemIndex];
        result.Offset(0, -_offset);
        // The returned rectangle is clipped to the visible area.
        result.Intersect(new Rect(new Point(), _viewport));
        return result;
    }

    public void SetVerticalOffset(double offset)
    {
        // NaN is ignored; any other value is clamped to the range 0 to ExtentHeight minus
        // ViewportHeight.
        if (double.IsNaN(offset)) return;
        offset = Math.Clamp(offset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        // Changes under 0.01 skip the invalidation, so repeated calls with the same offset do not
        // trigger another measure pass.
        if (Math.Abs(offset - _offset) < 0.01) return;
        _offset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
    }

    public void SetHorizontalOffset(double offset)
    {
        // 宽度总是容得下一行，横向没有可滚的余量。
    }

    public void LineUp() => SetVerticalOffset(_offset - ScrollLineHeight);
    public void LineDown() => SetVerticalOffset(_offset + ScrollLineHeight);
    public void PageUp() => SetVerticalOffset(_offset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(_offset + ViewportHeight);
    /// <summary>
    /// A negative wheel setting scrolls a whole viewport per notch. Otherwise each notch moves that
    /// many lines of 16, for example 3 lines move 48.
    /// </summary>
    private double WheelStep => SystemParameters.WheelScrollLines < 0
        ? ViewportHeight
        : ScrollLineHeight * SystemParameters.WheelScrollLines;
    public void MouseWheelUp() => SetVerticalOffset(_offset - WheelStep);
    public void MouseWheelDown() => SetVerticalOffset(_offset + WheelStep);
    /// <summary>
    /// Layout width always equals the viewport width, so horizontal scroll requests do nothing.
    /// </summary>
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
}
