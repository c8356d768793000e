using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GarviRia.Operator.Helpers;
using GarviRia.Operator.Models;

namespace GarviRia.Operator.UI;

/// <summary>The cabinet's spend chart: one bar per point of a SpendHistory, with its own period switch.</summary>
public partial class SpendChartView : UserControl
{
    private const double LabelHeight = 18;
    private const double MinLabelSpacing = 44;

    /// <summary>Raised with "day", "week" or "month" when the user picks another period.</summary>
    public event Action<string>? PeriodChanged;

    private SpendHistory? _history;
    private string _period = "day";

    public SpendChartView()
    {
        InitializeComponent();
    }

    private void Period_Checked(object sender, RoutedEventArgs e)
    {
        // The XAML checks "day" while it loads; only a different period is a change.
        if (sender is not FrameworkElement { Tag: string period } || period == _period) return;
        _period = period;
        PeriodChanged?.Invoke(period);
    }

    public void SetLoading() => ShowState(Loc.Get("StrMarketMediaLoading"));

    public void SetFailed() => ShowState("Не удалось загрузить расходы");

    public void SetData(SpendHistory history)
    {
        _history = history;
        double total = history.Points.Sum(p => p.Amount);
        TxtTotal.Text = Loc.Format("StrCabinetBalanceValue", total);
        // Only an empty history shows a state text; otherwise the text is cleared so the bars
        // stand alone.
        TxtState.Text = history.Points.Count == 0 ? "Нет данных" : "";
        Redraw();
    }

    private void ShowState(string text)
    {
        // Dropping the history keeps a later resize from redrawing stale bars under the loading or
        // failure text.
        _history = null;
        TxtTotal.Text = "";
        TxtState.Text = text;
        ChartCanvas.Children.Clear();
    }

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        ChartCanvas.Children.Clear();
        if (_history is null || _history.Points.Count == 0) return;

        double width = ChartCanvas.ActualWidth;
        double height = ChartCanvas.ActualHeight - LabelHeight;
        // Before layout the canvas is 0 wide or shorter than the caption strip; SizeChanged
        // redraws once it has a size.
        if (width <= 0 || height <= 0) return;

        IReadOnlyList<SpendPoint> points = _history.Points;
        double max = points.Max(p => p.Amount);
        // Example: 24 points on 480 px give a 20 px slot, a 14 px bar with 3 px on each side, and
        // a caption on every 3rd bar (44 / 20 rounded up).
        double slot = width / points.Count;
        double barWidth = Math.Max(1, slot * 0.7);
        // Captions every n-th bar so that neighbouring captions do not overlap.
        int labelEvery = Math.Max(1, (int)Math.Ceiling(MinLabelSpacing / slot));

        for (int i = 0; i < points.Count; i++)
        {
            SpendPoint p = points[i];
            // Negative amounts draw as zero, and an all-zero history draws no height; every bar is
            // still at least 1 px tall.
            double barHeight = max > 0 ? Math.Max(0, p.Amount) / max * height : 0;
            var bar = new Rectangle
            {
                Width = barWidth,
                Height = Math.Max(barHeight, 1),
                Fill = DarkWindowChrome.AccentBrush,
                ToolTip = $"{p.Label}: {Loc.Format("StrCabinetBalanceValue", p.Amount)}",
            };
            Canvas.SetLeft(bar, i * slot + (slot - barWidth) / 2);
            Canvas.SetTop(bar, height - bar.Height);
            ChartCanvas.Children.Add(bar);

            if (i % labelEvery != 0) continue;
            var label = new TextBlock { Text = p.Label, FontSize = 10, Opacity = 0.7 };
            Canvas.SetLeft(label, i * slot);
            Canvas.SetTop(label, height + 2);
            ChartCanvas.Children.Add(label);
        }
    }
}
