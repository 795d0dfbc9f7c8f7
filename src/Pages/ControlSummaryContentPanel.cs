/*
 * Lays out exactly four children in one row: child 0 at the left, child 3 at the right, and
 * children 1 and 2 sharing the space between them. MeasureOverride measures every child without
 * limits and sums their widths plus three gaps. If that sum exceeds the available width, it sets
 * the stacked flag, and ArrangeOverride then puts child 1 above child 2 instead of beside it. With
 * any other child count, the base Panel behaviour is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.Pages;

// Places the Control title at the left and the switch at the right; the two
// metrics share the middle and are stacked when the row is too narrow.
public sealed class ControlSummaryContentPanel : Panel
{
    private const double HorizontalGap = 9.0;
    private const double VerticalGap = 2.0;
    private const double StackedInset = 3.0;
    /// <summary>
    /// Written only by MeasureOverride and read by ArrangeOverride, so it reflects the last
    /// measured width rather than the final arrange width.
    /// </summary>
    private bool stacked;

    protected override Size MeasureOverride(Size availableSize)
    {
        if (InternalChildren.Count != 4) return base.MeasureOverride(availableSize);
        var unconstrained = new Size(double.PositiveInfinity, double.PositiveInfinity);
        foreach (UIElement child in InternalChildren) child.Measure(unconstrained);
        // Example: title 60, upload 70, download 80, toggle 40 gives 250 + 3 * 9 = 277, so a
        // 250-wide row stacks.
        double inline = 3 * HorizontalGap
            + InternalChildren[0].DesiredSize.Width + InternalChildren[3].DesiredSize.Width
            + InternalChildren[1].DesiredSize.Width + InternalChildren[2].DesiredSize.Width;
        // An infinite available width never stacks.
        stacked = inline > availableSize.Width;
        if (!stacked)
        {
            double height = 0;
            foreach (UIElement child in InternalChildren) height = Math.Max(height, child.DesiredSize.Height);
            return new Size(inline, height);
        }
        // Metrics are measured again at the middle width so wrapping content reports its wrapped
        // height; in the example, 250 - 60 - 40 - 18 = 132.
        double metricWidth = MiddleWidth(availableSize.Width);
        var metricSize = new Size(metricWidth, double.PositiveInfinity);
        InternalChildren[1].Measure(metricSize);
        InternalChildren[2].Measure(metricSize);
        // Stacked height is both metric heights, the gap between them, and the inset above and
        // below; the width claims the whole row.
        return new Size(availableSize.Width, InternalChildren[1].DesiredSize.Height + InternalChildren[2].DesiredSize.Height + VerticalGap + 2 * StackedInset);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count != 4) return base.ArrangeOverride(finalSize);
        var title = InternalChildren[0];
        var upload = InternalChildren[1];
        var download = InternalChildren[2];
        var toggle = InternalChildren[3];
        // The middle starts after the title in both modes.
        double middleX = title.DesiredSize.Width + HorizontalGap;
        double middleWidth = MiddleWidth(finalSize.Width);
        // Upload is clamped to the middle width, and download gets what remains after a gap, never
        // below zero.
        double uploadWidth = Math.Min(middleWidth, upload.DesiredSize.Width);
        double downloadX = middleX + uploadWidth + HorizontalGap;

        ArrangeCentered(title, 0, title.DesiredSize.Width, finalSize.Height);
        // The toggle is right-aligned but clamped to x = 0 when the panel is narrower than it.
        ArrangeCentered(toggle, Math.Max(0, finalSize.Width - toggle.DesiredSize.Width), toggle.DesiredSize.Width, finalSize.Height);

        if (stacked)
        {
            // Stacked metrics are top-aligned from the inset rather than centred, and each gets
            // the full middle width.
            upload.Arrange(new Rect(middleX, StackedInset, middleWidth, upload.DesiredSize.Height));
            download.Arrange(new Rect(middleX, StackedInset + upload.DesiredSize.Height + VerticalGap, middleWidth, download.DesiredSize.Height));
        }
        else
        {
            double downloadWidth = Math.Max(0, middleWidth - uploadWidth - HorizontalGap);
            ArrangeCentered(upload, middleX, uploadWidth, finalSize.Height);
            ArrangeCentered(download, downloadX, downloadWidth, finalSize.Height);
        }
        return finalSize;
    }

    /// <summary>
    /// Row width minus title, toggle and two gaps, floored at zero.
    /// </summary>
    private double MiddleWidth(double width) => Math.Max(0, width - InternalChildren[0].DesiredSize.Width - InternalChildren[3].DesiredSize.Width - 2 * HorizontalGap);

    private static void ArrangeCentered(UIElement child, double x, double width, double height)
        => child.Arrange(new Rect(x, Math.Max(0, (height - child.DesiredSize.Height) / 2), width, child.DesiredSize.Height));
}
