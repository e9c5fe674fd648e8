/*
 * Shows every output feed as a tile on a fixed grid of MultiviewLayout.Columns by Rows cells.
 * Build turns the layout's tiles into cells. A 500 ms timer calls Refresh, which asks feedOf for
 * each tile's picture and note and records them in Shown. Left-button drag and right-click menus
 * go through layout methods that return whether anything changed. Change rebuilds the grid and
 * hands the layout to the saved callback only when something did.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fenneza.Live;

namespace Fenneza;

/// All the outputs on one wall, laid out on the multiview grid. Each tile shows
/// its feed's picture (the bitmaps themselves, so they move as they are drawn)
/// and a note; the feeds are asked again twice a second. A right click folds a
/// tile away, or puts a missing one on an empty cell; a tile dragged to another
/// cell moves there, or with Shift held its far corner goes there; the layout is saved.
public sealed class MultiviewWindow : Window
{
    private readonly MultiviewLayout layout;
    private readonly Func<string, (ImageSource?, string)> feedOf;
    private readonly Action<MultiviewLayout> saved;
    private readonly Grid grid = new() { Background = Brushes.Black };
    /// <summary>
    /// Holds one entry per kind. A later tile of the same kind replaces an earlier one's controls
    /// here.
    /// </summary>
    private readonly Dictionary<string, (Image Picture, TextBlock Note)> tiles = [];
    private readonly Dictionary<string, (ImageSource? Image, string Note)> shown = [];
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// The tile being dragged plus the cell it was grabbed by, needed to move by a delta rather
    /// than to the drop cell.
    /// </summary>
    private (MultiviewTile Tile, int Column, int Row)? dragged;

    public MultiviewWindow(MultiviewLayout layout, Func<string, (ImageSource?, string)> feedOf, Action<MultiviewLayout> saved)
    {
        this.layout = layout;
        this.feedOf = feedOf;
        this.saved = saved;
        Title = "멀티뷰";
        Width = 1280;
        Height = 760;
        Background = Brushes.Black;
        for (var c = 0; c < MultiviewLayout.Columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var r = 0; r < MultiviewLayout.Rows; r++) grid.RowDefinitions.Add(new RowDefinition());
        grid.MouseRightButtonUp += OnRightClick;
        grid.MouseLeftButtonDown += OnDragStart;
        grid.MouseLeftButtonUp += OnDrop;
        grid.ToolTip = "끌어서 옮기기 · Shift를 누른 채 끌면 크기 바꾸기 · 오른쪽 클릭으로 접기 · 넣기";
        Content = grid;
        Build();
        refresh.Tick += (_, _) => Refresh();
        refresh.Start();
        // Stops polling the feeds once the window is gone.
        Closed += (_, _) => refresh.Stop();
    }

    /// What each tile shows now, by kind.
    public IReadOnlyDictionary<string, (ImageSource? Image, string Note)> Shown => shown;

    private void Build()
    {
        // Everything is rebuilt from the layout. Each cell's Tag carries the tile's kind.
        grid.Children.Clear();
        tiles.Clear();
        foreach (var tile in layout.Tiles)
        {
            var picture = new Image { Stretch = Stretch.Uniform };
            var note = new TextBlock { Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Bottom, TextTrimming = TextTrimming.CharacterEllipsis };
            var cell = new Grid { Margin = new Thickness(2), Background = new SolidColorBrush(Color.FromRgb(24, 24, 28)), Tag = tile.Kind };
            cell.Children.Add(picture);
            cell.Children.Add(note);
            Grid.SetColumn(cell, tile.X);
            Grid.SetRow(cell, tile.Y);
            Grid.SetColumnSpan(cell, tile.W);
            Grid.SetRowSpan(cell, tile.H);
            grid.Children.Add(cell);
            tiles[tile.Kind] = (picture, note);
        }
        Refresh();
    }

    private void Refresh()
    {
        shown.Clear();
        foreach (var (kind, (picture, note)) in tiles)
        {
            var (image, said) = feedOf(kind);
            // Source is reassigned only for a different object, so a bitmap that is redrawn in
            // place keeps showing without being reset.
            if (!ReferenceEquals(picture.Source, image)) picture.Source = image;
            // An empty note shows only the feed's name. Otherwise it reads "name · note".
            note.Text = said.Length == 0 ? MultiviewLayout.NameOf(kind) : MultiviewLayout.NameOf(kind) + " · " + said;
            shown[kind] = (image, said);
        }
    }

    private (int Column, int Row) CellAt(MouseEventArgs e)
    {
        var at = e.GetPosition(grid);
        // The position is scaled to a cell index and truncated. A pointer at exactly the right or
        // bottom edge would give Columns or Rows, so both are clamped to the last cell.
        return (Math.Clamp((int)(at.X / grid.ActualWidth * MultiviewLayout.Columns), 0, MultiviewLayout.Columns - 1),
            Math.Clamp((int)(at.Y / grid.ActualHeight * MultiviewLayout.Rows), 0, MultiviewLayout.Rows - 1));
    }

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        var (column, row) = CellAt(e);
        // A press on an empty cell starts no drag.
        if (layout.Tiles.FirstOrDefault(t => t.Covers(column, row)) is not { } tile) return;
        dragged = (tile, column, row);
        // Capturing the mouse sends the button release to the grid even when it happens outside
        // it.
        grid.CaptureMouse();
        e.Handled = true;
    }

    /// The dragged tile proposed where it was let go: refused on a cell another tile takes.
    private void OnDrop(object sender, MouseButtonEventArgs e)
    {
        if (dragged is not { } drag) return;
        var (tile, fromColumn, fromRow) = drag;
        dragged = null;
        grid.ReleaseMouseCapture();
        var (column, row) = CellAt(e);
        // The drop is refused on a cell another tile covers. The tile's own cells are allowed, so
        // a short move or resize within itself still works.
        if (!layout.IsFree(column, row) && !tile.Covers(column, row)) return;
        // With Shift held, the far corner goes to the drop cell: tile X=1 dropped on column 3
        // gives W=3, and a drop left of X gives W=1. Otherwise it moves by the drag delta: grabbed
        // at column 2 with X=1, dropped at column 4, gives X=3.
        Change(layout.Commit(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
            ? tile with { W = Math.Max(1, column - tile.X + 1), H = Math.Max(1, row - tile.Y + 1) }
            : tile with { X = tile.X + column - fromColumn, Y = tile.Y + row - fromRow }));
        e.Handled = true;
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        var (column, row) = CellAt(e);
        var menu = new ContextMenu();
        // Over a tile the menu offers only folding it. On an empty cell it offers each missing
        // kind, placed at that cell.
        var over = layout.Tiles.FirstOrDefault(t => t.Covers(column, row));
        if (over is not null)
        {
            var fold = new MenuItem { Header = MultiviewLayout.NameOf(over.Kind) + " 접기" };
            fold.Click += (_, _) => Change(layout.Remove(over.Kind));
            menu.Items.Add(fold);
        }
        else
        {
            foreach (var kind in layout.Missing)
            {
                var put = new MenuItem { Header = MultiviewLayout.NameOf(kind) + " 넣기" };
                put.Click += (_, _) => Change(layout.Place(kind, column, row));
                menu.Items.Add(put);
            }
        }
        // Nothing to offer, so no menu opens.
        if (menu.Items.Count == 0) return;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void Change(bool changed)
    {
        // A rejected or no-op change neither rebuilds nor saves.
        if (!changed) return;
        Build();
        saved(layout);
    }
}
