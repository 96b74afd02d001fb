using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Bravibex.App.ViewModels;

namespace Bravibex.App.Views;

/// <summary>
/// The Costs page: the range switch, headline KPIs, the spend chart and shares, and the
/// breakdown table.
/// </summary>
public partial class CostsView : UserControl
{
    public CostsView()
    {
        InitializeComponent();
    }

    /// <summary>Row template of the breakdown table: one <see cref="CostRow"/>.</summary>
    public IDataTemplate CostRowTemplate => new FuncDataTemplate<object>((_, _) => BuildCostRow());

    /// <summary>
    /// Builds one breakdown row in code; columns must stay in step with any header grid using the
    /// same widths, 120,*,90,90,110,90, where only the models column stretches.
    /// </summary>
    private Control BuildCostRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // A missing BorderBrush resource leaves the bottom divider unbrushed rather than failing.
        if (this.TryFindResource("BorderBrush", out var borderBrush) && borderBrush is IBrush brush)
            row.BorderBrush = brush;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*,90,90,110,90"),
            Margin = new Thickness(0, 9, 0, 9),
        };
        row.Child = grid;

        // Date and total take TextBrush and full size; the middle figures stay dim and smaller so
        // the result stands out.
        AddCell(grid, 0, "Date", 12, rightAligned: false, textBrush: true);
        AddCell(grid, 1, "Models", 12, rightAligned: false, textBrush: false, "dim");
        AddCell(grid, 2, "Input", 11.5, rightAligned: true, textBrush: false, "mono", "dim");
        AddCell(grid, 3, "Output", 11.5, rightAligned: true, textBrush: false, "mono", "dim");
        AddCell(grid, 4, "Cache", 11.5, rightAligned: true, textBrush: false, "mono", "dim");
        AddCell(grid, 5, "Total", 12, rightAligned: true, textBrush: true, "mono");

        return row;
    }

    /// <summary>
    /// Bindings are by path name against each row's data context, so a renamed view-model property
    /// shows blank text with no compile error.
    /// </summary>
    private void AddCell(Grid grid, int column, string path, double fontSize, bool rightAligned, bool textBrush, params string[] classes)
    {
        var cell = new TextBlock();
        grid.Children.Add(cell);
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        foreach (var cls in classes)
            cell.Classes.Add(cls);
        cell.FontSize = fontSize;
        if (rightAligned)
            cell.HorizontalAlignment = HorizontalAlignment.Right;
        // Without a TextBrush resource the cell keeps the foreground from its classes or inherited
        // style.
        if (textBrush && this.TryFindResource("TextBrush", out var foreground) && foreground is IBrush brush)
            cell.Foreground = brush;
    }
}
