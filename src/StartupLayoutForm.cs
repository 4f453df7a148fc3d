/*
 * A Windows Forms dialog lets the user pick a monitor and a grid shape, drag open programs from a
 * list onto grid slots, merge or split neighbouring slots, and then save the result through
 * WindowLayoutService. Slots are numbered row by row (index = row * columns + column). Three
 * collections share the grid state: _assignments maps a slot to its window, _spans maps a merged
 * slot's top-left index to its extent, and _selectedSlots holds the clicked slots. Each edit to
 * the grid calls BuildGrid, which throws away all cells and creates them again from that state. A
 * small dialog picks custom grid sizes, and a static helper adds or removes a per-user Run
 * registry value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WindowsRestore;

internal sealed class StartupLayoutForm : Form
{
    private readonly WindowLayoutService _layouts;
    /// <summary>
    /// Keeps the grid-size handler from acting while the code changes that selection itself. It is
    /// false until the constructor has built every control, and ChooseCustomGrid closes it briefly
    /// around its own changes so they neither clear the grid nor reopen the dialog.
    /// </summary>
    private bool _layoutControlsReady;
    private readonly ComboBox _screen = new();
    private readonly ComboBox _gridSize = new();
    private readonly ListBox _windows = new();
    private readonly TableLayoutPanel _grid = new();
    /// <summary>
    /// Key is a slot index, value is the window dropped there; a merged box keeps its program under
    /// its top-left slot only.
    /// </summary>
    private readonly Dictionary<int, WindowCandidate> _assignments = new();
    /// <summary>
    /// Key is the top-left slot of a merged box; Item1 is its column span and Item2 its row span.
    /// Only MergeSelected adds entries, always 2×1 or 1×2.
    /// </summary>
    private readonly Dictionary<int, Tuple<int, int>> _spans = new();
    private readonly HashSet<int> _selectedSlots = [];
    /// <summary>
    /// Default custom size until a saved layout or the custom dialog sets another.
    /// </summary>
    private int _customColumns = 4;
    private int _customRows = 1;

    public StartupLayoutForm(WindowLayoutService layouts)
    {
        _layouts = layouts;
        Text = "Set up startup windows — SELDAREN Windows Restore";
        MinimumSize = new Size(900, 570);
        ClientSize = new Size(1040, 650);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var title = new Label { Text = "Build your startup desktop", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = Color.FromArgb(11, 45, 91), AutoSize = true };
        var subtitle = new Label { Text = "Choose a monitor and grid, then drag each open program into a slot. The window resizes immediately.", AutoSize = true, ForeColor = Color.FromArgb(86, 102, 128) };

        var screenLabel = new Label { Text = "Screen", AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        var gridLabel = new Label { Text = "Grid", AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        _screen.DropDownStyle = ComboBoxStyle.DropDownList;
        _screen.DisplayMember = nameof(ScreenChoice.Label);
        foreach (var screen in Screen.AllScreens)
            _screen.Items.Add(new ScreenChoice(screen));
        // FindSavedScreenIndex already falls back to 0 when the saved monitor is no longer
        // connected.
        _screen.SelectedIndex = Math.Max(0, FindSavedScreenIndex());
        _screen.SelectedIndexChanged += (_, _) => BuildGrid();

        _gridSize.DropDownStyle = ComboBoxStyle.DropDownList;
        var savedLayout = _layouts.StartupLayout;
        // A saved size that matches no preset becomes the custom entry, clamped to 1..10 to fit
        // CustomGridForm's limits; a saved 12 × 0 becomes 10 × 1.
        if (savedLayout is not null && !IsPreset(savedLayout.Columns, savedLayout.Rows))
        {
            _customColumns = Math.Min(Math.Max(savedLayout.Columns, 1), 10);
            _customRows = Math.Min(Math.Max(savedLayout.Rows, 1), 10);
        }
        _gridSize.Items.AddRange(new object[] { "1 × 2", "2 × 2", "3 × 2", CustomGridLabel() });
        // Set before the handler below is attached, so the first selection does not clear
        // anything.
        _gridSize.SelectedIndex = SavedGridIndex();
        _gridSize.SelectedIndexChanged += (_, _) =>
        {
            if (!_layoutControlsReady)
                return;
            // Choosing Custom opens the size dialog; when that is cancelled ChooseCustomGrid has
            // already reset and rebuilt the grid, so nothing more is done here.
            if (_gridSize.SelectedIndex == 3 && !ChooseCustomGrid())
                return;
            // Slot indices depend on the column count, so old assignments, spans and selections
            // would point at the wrong cells once the shape changes.
            _assignments.Clear();
            _spans.Clear();
            _selectedSlots.Clear();
            BuildGrid();
        };

        _windows.Font = new Font("Segoe UI", 10);
        _windows.Dock = DockStyle.Fill;
        _windows.IntegralHeight = false;
        // The drag carries the WindowCandidate object itself; the grid cells accept only data of
        // that type.
        _windows.MouseDown += (_, eventArgs) =>
        {
            var index = _windows.IndexFromPoint(eventArgs.Location);
            if (index >= 0 && _windows.Items[index] is WindowCandidate candidate)
                _windows.DoDragDrop(candidate, DragDropEffects.Move);
        };

        RefreshWindows();

        _grid.Dock = DockStyle.Fill;
        _grid.BackColor = Color.FromArgb(220, 227, 238);
        _grid.Padding = new Padding(8);

        var refresh = new Button { Text = "Refresh open programs", AutoSize = true };
        refresh.Click += (_, _) => RefreshWindows();
        var merge = new Button { Text = "Merge selected boxes", AutoSize = true, Height = 38 };
        merge.Click += (_, _) => MergeSelected();
        var split = new Button { Text = "Split selected box", AutoSize = true, Height = 38 };
        split.Click += (_, _) => SplitSelected();
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 100, Height = 38 };
        var save = new Button { Text = "Save startup layout", Width = 170, Height = 38, BackColor = Color.FromArgb(37, 99, 255), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        save.Click += (_, _) => SaveLayout();

        // Four header columns: the title takes what is left, then the screen picker (190), a
        // 20-pixel gap, and the grid picker (145). The title spans both rows.
        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 125, ColumnCount = 4, Padding = new Padding(20, 16, 20, 8) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        var titleStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        titleStack.Controls.Add(title);
        titleStack.Controls.Add(subtitle);
        header.Controls.Add(titleStack, 0, 0);
        header.SetRowSpan(titleStack, 2);
        header.Controls.Add(screenLabel, 1, 0);
        header.Controls.Add(_screen, 1, 1);
        header.Controls.Add(gridLabel, 3, 0);
        header.Controls.Add(_gridSize, 3, 1);

        var leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 10, 10, 12) };
        var openLabel = new Label { Text = "OPEN PROGRAMS", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(11, 45, 91) };
        refresh.Dock = DockStyle.Bottom;
        // The Fill control is added first, so the top label and bottom button added after it claim
        // their edges before the list takes the rest; the form adds body, footer and header in the
        // same order.
        leftPanel.Controls.Add(_windows);
        leftPanel.Controls.Add(refresh);
        leftPanel.Controls.Add(openLabel);

        var rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 20, 12) };
        var gridHeading = new Label { Text = "STARTUP SCREEN GRID", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(11, 45, 91) };
        rightPanel.Controls.Add(_grid);
        rightPanel.Controls.Add(gridHeading);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
        body.Controls.Add(leftPanel, 0, 0);
        body.Controls.Add(rightPanel, 1, 0);

        // Right-to-left flow puts the first control added, Save, at the far right.
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(20, 10, 20, 10) };
        footer.Controls.Add(save);
        footer.Controls.Add(cancel);
        footer.Controls.Add(split);
        footer.Controls.Add(merge);
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        AcceptButton = save;
        CancelButton = cancel;
        // From here on grid-size changes are handled, and the first grid is built.
        _layoutControlsReady = true;
        BuildGrid();
    }

    /// <summary>
    /// Assumes a screen is selected; BuildGrid checks for null before anything reads this.
    /// </summary>
    private Screen SelectedScreen => ((ScreenChoice)_screen.SelectedItem!).Screen;
    /// <summary>
    /// Index 0 is one column by two rows; index 1 and any other value give 2 × 2. The order must
    /// match the items added in the constructor and SavedGridIndex.
    /// </summary>
    private (int Columns, int Rows) SelectedGrid => _gridSize.SelectedIndex switch
    {
        0 => (1, 2), 2 => (3, 2), 3 => (_customColumns, _customRows), _ => (2, 2)
    };

    private sealed record ScreenChoice(Screen Screen)
    {
        public string Label => $"{(Screen.Primary ? "Primary" : "Screen")} · {Screen.Bounds.Width} × {Screen.Bounds.Height}";
    }

    private void RefreshWindows()
    {
        _windows.Items.Clear();
        foreach (var candidate in _layouts.GetOpenWindows())
            _windows.Items.Add(candidate);
    }

    /// <summary>
    /// Rebuilds the grid with one Label per visible slot. Each label's handlers capture this
    /// build's columns, rows, slot index and span, and every handler that changes state calls
    /// BuildGrid again.
    /// </summary>
    private void BuildGrid()
    {
        if (_screen.SelectedItem is null || _gridSize.SelectedIndex < 0) return;
        var (columns, rows) = SelectedGrid;

        _grid.SuspendLayout();
        // Each cell creates its own Font, so the old label and its font are disposed together
        // before the controls are cleared.
        foreach (var oldCell in _grid.Controls.Cast<Control>().ToList())
        {
            var oldFont = oldCell.Font;
            oldCell.Dispose();
            oldFont.Dispose();
        }
        _grid.Controls.Clear();
        _grid.ColumnStyles.Clear();
        _grid.RowStyles.Clear();
        _grid.ColumnCount = columns;
        _grid.RowCount = rows;
        for (var i = 0; i < columns; i++)
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
        for (var i = 0; i < rows; i++)
            _grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));

        // Collects every slot inside a merged box except its top-left slot, whose label spans over
        // them. With 3 columns, a 2×1 span at slot 1 covers slot 2, and a 1×2 span at slot 1
        // covers slot 4.
        var covered = new HashSet<int>();
        foreach (var entry in _spans)
        {
            var startColumn = entry.Key % columns;
            var startRow = entry.Key / columns;
            for (var row = 0; row < entry.Value.Item2; row++)
                for (var column = 0; column < entry.Value.Item1; column++)
                {
                    var index = (startRow + row) * columns + startColumn + column;
                    if (index != entry.Key) covered.Add(index);
                }
        }

        foreach (var slotIndex in Enumerable.Range(0, columns * rows))
        {
            if (covered.Contains(slotIndex)) continue;
            // Slots that are not merged span a single cell.
            var span = _spans.TryGetValue(slotIndex, out var storedSpan)
                ? storedSpan
                : Tuple.Create(1, 1);
            var cell = new Label
            {
                Text = CellText(slotIndex),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Margin = new Padding(6),
                BackColor = _selectedSlots.Contains(slotIndex) ? Color.FromArgb(218, 247, 242) : Color.White,
                ForeColor = Color.FromArgb(102, 112, 133),
                BorderStyle = BorderStyle.FixedSingle,
                AllowDrop = true,
                Font = new Font("Segoe UI", 10)
            };
            // Clicking toggles selection: Add returns false when the slot is already selected, so
            // it is removed instead. The rebuild then redraws the highlight.
            cell.Click += (_, _) => { if (!_selectedSlots.Add(slotIndex)) _selectedSlots.Remove(slotIndex); BuildGrid(); };
            cell.DragEnter += (_, eventArgs) => eventArgs.Effect = eventArgs.Data?.GetDataPresent(typeof(WindowCandidate)) == true
                ? DragDropEffects.Move : DragDropEffects.None;
            cell.DragDrop += (_, eventArgs) =>
            {
                var data = eventArgs.Data?.GetData(typeof(WindowCandidate));
                if (data is not WindowCandidate candidate) return;
                // A window may sit in only one slot, so any earlier slot holding the same handle
                // is cleared before the new assignment.
                foreach (var existing in _assignments.Where(pair => pair.Value.Handle == candidate.Handle).Select(pair => pair.Key).ToList())
                    _assignments.Remove(existing);
                _assignments[slotIndex] = candidate;
                _selectedSlots.Clear();
                // The window is moved at once, using the merged extent so it fills the whole box.
                _layouts.PreviewSlot(candidate, SelectedScreen, columns, rows, slotIndex, span.Item1, span.Item2);
                BuildGrid();
            };
            // Double-click clears only the program; any merge on this slot stays.
            cell.DoubleClick += (_, _) => { _assignments.Remove(slotIndex); BuildGrid(); };
            // Column is index % columns and row is index / columns; with 3 columns, slot 4 lands
            // at column 1, row 1.
            _grid.Controls.Add(cell, slotIndex % columns, slotIndex / columns);
            _grid.SetColumnSpan(cell, span.Item1);
            _grid.SetRowSpan(cell, span.Item2);
        }

        _grid.ResumeLayout();
    }

    /// <summary>
    /// Requires at least one assigned slot. It passes the live assignment and span dictionaries to
    /// the service, then closes the dialog with OK.
    /// </summary>
    private void SaveLayout()
    {
        if (_assignments.Count == 0)
        {
            MessageBox.Show("Drag at least one open program into the grid.", "Startup layout", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var (columns, rows) = SelectedGrid;
        _layouts.SaveStartupLayout(SelectedScreen, columns, rows, _assignments, _spans);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Returns the first screen whose device name equals the saved one, or 0 when there is no saved
    /// layout or no match.
    /// </summary>
    private int FindSavedScreenIndex()
    {
        var expected = _layouts.StartupLayout?.MonitorDeviceName;
        for (var i = 0; i < _screen.Items.Count; i++)
            if (_screen.Items[i] is ScreenChoice choice && choice.Screen.DeviceName == expected)
                return i;
        return 0;
    }

    /// <summary>
    /// With no saved layout the 2 × 2 preset (index 1) is used; any size that matches no preset
    /// selects Custom.
    /// </summary>
    private int SavedGridIndex()
    {
        var layout = _layouts.StartupLayout;
        if (layout is null) return 1;
        if (layout.Columns == 1 && layout.Rows == 2) return 0;
        if (layout.Columns == 2 && layout.Rows == 2) return 1;
        if (layout.Columns == 3 && layout.Rows == 2) return 2;
        return 3;
    }

    private static bool IsPreset(int columns, int rows) =>
        (columns == 1 && rows == 2) || (columns == 2 && rows == 2) || (columns == 3 && rows == 2);
    private string CustomGridLabel() => $"Custom · {_customColumns} × {_customRows}";
    /// <summary>
    /// Cancelling switches back to 2 × 2 with the handler gated off. Because the handler then
    /// returns early, this method clears the state and rebuilds the grid itself. On OK it stores
    /// the new size and renames the Custom item, again gated; the caller then clears the state and
    /// rebuilds.
    /// </summary>
    private bool ChooseCustomGrid()
    {
        using var dialog = new CustomGridForm(_customColumns, _customRows);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            _layoutControlsReady = false;
            _gridSize.SelectedIndex = 1;
            _layoutControlsReady = true;
            _assignments.Clear();
            _spans.Clear();
            _selectedSlots.Clear();
            BuildGrid();
            return false;
        }
        _customColumns = dialog.Columns;
        _customRows = dialog.Rows;
        _layoutControlsReady = false;
        _gridSize.Items[3] = CustomGridLabel();
        _gridSize.SelectedIndex = 3;
        _layoutControlsReady = true;
        return true;
    }

    /// <summary>
    /// Shows the 1-based slot number, a merge note only for spans larger than one cell, and then
    /// either a prompt or the assigned program. Slot 0 merged 2×1 reads "1 · merged 2×1" and then
    /// the process name and title.
    /// </summary>
    private string CellText(int slotIndex)
    {
        var span = _spans.TryGetValue(slotIndex, out var value) && (value.Item1 > 1 || value.Item2 > 1)
            ? $" · merged {value.Item1}×{value.Item2}" : "";
        if (!_assignments.TryGetValue(slotIndex, out var candidate))
            return $"{slotIndex + 1}{span}\n\nDrag a program here";
        return $"{slotIndex + 1}{span}\n\n{candidate.ProcessName}\n{candidate.Title}";
    }

    /// <summary>
    /// Merges exactly two selected slots that share an edge and are not already merged into a 2×1
    /// or 1×2 box anchored at the lower index. It refuses when both slots hold programs.
    /// </summary>
    private void MergeSelected()
    {
        if (_selectedSlots.Count != 2)
        {
            MessageBox.Show("Select exactly two adjacent boxes, then choose Merge.", "Merge grid boxes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var columns = SelectedGrid.Columns;
        var ordered = _selectedSlots.OrderBy(value => value).ToArray();
        if (_spans.ContainsKey(ordered[0]) || _spans.ContainsKey(ordered[1]))
        {
            MessageBox.Show("Split an existing merged box before merging it again.", "Merge grid boxes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Horizontal needs the same row as well as consecutive indices. With 3 columns, slots 2
        // and 3 are consecutive but lie in rows 0 and 1, so they are rejected. Slots 1 and 4 are
        // vertical neighbours.
        var firstRow = ordered[0] / columns;
        var secondRow = ordered[1] / columns;
        var horizontal = firstRow == secondRow && ordered[1] == ordered[0] + 1;
        var vertical = ordered[1] == ordered[0] + columns;
        if (!horizontal && !vertical)
        {
            MessageBox.Show("Only boxes that share an edge can be merged.", "Merge grid boxes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_assignments.ContainsKey(ordered[0]) && _assignments.ContainsKey(ordered[1]))
        {
            MessageBox.Show("Remove one of the two assigned programs before merging these boxes.", "Merge grid boxes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // If only the second slot has a program, it moves to the anchor slot; otherwise the anchor
        // keeps its own program.
        if (!_assignments.ContainsKey(ordered[0]) && _assignments.TryGetValue(ordered[1], out var assignedSecond))
            _assignments[ordered[0]] = assignedSecond;
        _assignments.Remove(ordered[1]);
        _spans[ordered[0]] = horizontal ? Tuple.Create(2, 1) : Tuple.Create(1, 2);
        _selectedSlots.Clear();
        BuildGrid();
    }

    /// <summary>
    /// Remove returns false when the selected slot is not a merged anchor, and that case shows the
    /// same message as a wrong selection count. The anchor keeps its program after the split.
    /// </summary>
    private void SplitSelected()
    {
        if (_selectedSlots.Count != 1 || !_spans.Remove(_selectedSlots.First()))
        {
            MessageBox.Show("Select one merged box to split it.", "Split grid box", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _selectedSlots.Clear();
        BuildGrid();
    }
}

/// <summary>
/// Adds the quoted executable path as a value under the current user's Run key so Windows starts
/// the program at sign-in, or deletes that value. Deleting a value that does not exist does not
/// throw. If the Run key cannot be opened, nothing is written.
/// </summary>
internal static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "dalreRio";

    public static void SetEnabled(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (enabled)
            key?.SetValue(ValueName, $"\"{Application.ExecutablePath}\"");
        else
            key?.DeleteValue(ValueName, false);
    }
}

/// <summary>
/// Modal dialog that asks for a column and row count; the caller reads Columns and Rows after it
/// closes with OK.
/// </summary>
internal sealed class CustomGridForm : Form
{
    /// <summary>
    /// Both counts are limited to 1..10. Setting Value outside this range in the constructor
    /// throws, which is why StartupLayoutForm clamps saved sizes first.
    /// </summary>
    private readonly NumericUpDown _columns = new() { Minimum = 1, Maximum = 10, Location = new Point(110, 20), Width = 80 };
    private readonly NumericUpDown _rows = new() { Minimum = 1, Maximum = 10, Location = new Point(110, 55), Width = 80 };

    public CustomGridForm(int columns, int rows)
    {
        Text = "Custom grid";
        ClientSize = new Size(220, 140);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        _columns.Value = columns;
        _rows.Value = rows;

        var columnsLabel = new Label { Text = "Columns", Location = new Point(20, 22), AutoSize = true };
        var rowsLabel = new Label { Text = "Rows", Location = new Point(20, 57), AutoSize = true };
        // Buttons with a DialogResult close the modal dialog and return that result from
        // ShowDialog.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(40, 95), Size = new Size(82, 30) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(126, 95), Size = new Size(82, 30) };
        Controls.AddRange([columnsLabel, _columns, rowsLabel, _rows, ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public int Columns => (int)_columns.Value;
    public int Rows => (int)_rows.Value;
}
