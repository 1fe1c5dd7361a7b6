/*
 * Edits the vault's snippet list in a split dialog. The constructor builds a working list from
 * each stored snippet's Copy(). A list box on the left shows that list, and the editor on the
 * right writes text and checkbox changes straight into the selected entry. Add, delete and move
 * actions change the working list and call ReloadList, which rebinds the list box and fills the
 * editor through LoadSelected. A shared _loading flag stops the change handlers and LoadSelected
 * from reacting while code itself sets control values. The vault is reassigned and saved only in
 * SaveAll.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelnoNex.Core;

namespace BelviVan.App.Dialogs;

/// <summary>Список сниппетов слева, разовые правки справа. Порядок в списке — тот, что в меню терминала.</summary>
internal sealed class SnippetsDialog : DialogWindow
{
    private readonly VaultStore _store;
    private readonly List<Snippet> _items;
    private readonly ListBox _list;
    private readonly TextBox _name, _command;
    private readonly CheckBox _enter;
    private readonly StackPanel _editor;
    private bool _loading;

    public SnippetsDialog(VaultStore store) : base("Сниппеты", 820)
    {
        _store = store;
        // A null Snippets list starts the dialog empty. The vault's own list is only reassigned in
        // SaveAll.
        _items = (store.Vault.Snippets ?? new List<Snippet>()).Select(s => s.Copy()).ToList();

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("280,20,*") };

        var left = new StackPanel();
        left.Children.Add(Skin.Caption("Сниппеты · порядок как в меню"));
        _list = new ListBox { Height = 360, ItemTemplate = new FuncDataTemplate<Snippet>((s, _) => Row(s), false) };
        _list.CornerRadius = new CornerRadius(8);
        _list.BorderThickness = new Thickness(1);
        _list.BorderBrush = Skin.B(Skin.Accent, 90);
        // While _loading is set, this selection change is ignored, so rebinding in RefreshRows or
        // ReloadList does not overwrite the editor.
        _list.SelectionChanged += (_, _) => LoadSelected();
        _list.KeyDown += (_, e) =>
        {
            // Alt+Up and Alt+Down do the same as the move buttons, and Delete or Meta+Backspace
            // deletes. Setting Handled stops the key from routing further.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key == Key.Up) { MoveSelected(-1); e.Handled = true; }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key == Key.Down) { MoveSelected(+1); e.Handled = true; }
            else if (e.Key == Key.Delete || (e.Key == Key.Back && e.KeyModifiers.HasFlag(KeyModifiers.Meta))) { DeleteSelected(); e.Handled = true; }
        };
        left.Children.Add(_list);

        var btns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), RowDefinitions = new RowDefinitions("Auto,10,Auto"), Margin = new Thickness(0, 12, 0, 0) };
        static void Place(Button b, int r, int c, Grid btns) { b.HorizontalAlignment = HorizontalAlignment.Stretch; Grid.SetRow(b, r); Grid.SetColumn(b, c); btns.Children.Add(b); }
        Place(Skin.Btn("+ Добавить", AddNew, "primary"), 0, 0, btns);
        Place(Skin.Btn("Удалить", DeleteSelected, "danger"), 0, 2, btns);
        Place(Skin.Btn("▲  Выше", () => MoveSelected(-1)), 2, 0, btns);
        Place(Skin.Btn("▼  Ниже", () => MoveSelected(+1)), 2, 2, btns);
        left.Children.Add(btns);
        grid.Children.Add(left);

        _editor = new StackPanel();
        _editor.Children.Add(Skin.Caption("Название в меню"));
        _name = Skin.Input("например: Логи nginx");
        _name.Margin = new Thickness(0, 0, 0, 14);
        // Each keystroke writes into the selected snippet and redraws the rows. The _loading check
        // keeps LoadSelected's own assignments from being written back as edits.
        _name.TextChanged += (_, _) => { if (Current != null && !_loading) { Current.Name = _name.Text; RefreshRows(); } };
        _editor.Children.Add(_name);

        _editor.Children.Add(Skin.Caption("Команда"));
        _command = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 170,
            VerticalContentAlignment = VerticalAlignment.Top, Watermark = "df -h" };
        _command.Classes.Add("mono");
        _command.TextChanged += (_, _) => { if (Current != null && !_loading) { Current.Command = _command.Text; RefreshRows(); } };
        _editor.Children.Add(_command);

        _enter = new CheckBox { Content = "Нажимать Enter после команды", Margin = new Thickness(0, 12, 0, 6) };
        _enter.IsCheckedChanged += (_, _) => { if (Current != null && !_loading) { Current.SendEnter = _enter.IsChecked == true; RefreshRows(); } };
        _editor.Children.Add(_enter);
        _editor.Children.Add(new TextBlock { Text = "Сниппет отправляется в терминал текущей вкладки как есть. Без Enter команда просто окажется в строке ввода — удобно, если её надо дописать. Несколько строк уйдут построчно.",
            FontSize = 12, Foreground = Skin.B(Skin.Muted), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(_editor, 2);
        grid.Children.Add(_editor);

        Body.Children.Add(grid);
        Body.Children.Add(new Border { Height = 18 });   // воздух над разделителем кнопок
        Finish("Сохранить", SaveAll, () => true, false);
        // Selects the first item, if there is one, and fills the editor from it.
        ReloadList(0);
    }

    /// <summary>
    /// Builds one list row: the name, or a muted placeholder when it is blank, and then the command
    /// on a single line. For example, "ls\r\ncd /" shows as "ls ⏎ cd /". An ↵ mark appears when
    /// SendEnter is on.
    /// </summary>
    private static Control Row(Snippet s)
    {
        if (s == null) return new Panel();
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(10, 7, 8, 7) };
        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(s.Name) ? "(без названия)" : s.Name,
            FontSize = 13, Foreground = Skin.B(string.IsNullOrWhiteSpace(s.Name) ? Skin.Muted : Skin.Text),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        left.Children.Add(new TextBlock
        {
            Text = (s.Command ?? "").Replace("\r", "").Replace("\n", " ⏎ "),
            FontSize = 11.5, Foreground = Skin.B(Skin.Muted), TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
        });
        g.Children.Add(left);
        if (s.SendEnter)
        {
            var mark = new TextBlock { Text = "↵", FontSize = 14, Foreground = Skin.B(Skin.Accent), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6, 0, 0, 0) };
            ToolTip.SetTip(mark, "Enter после команды");
            Grid.SetColumn(mark, 1);
            g.Children.Add(mark);
        }
        return g;
    }

    /// <summary>
    /// Returns null when nothing is selected or the index is outside the working list.
    /// </summary>
    private Snippet Current => _list.SelectedIndex >= 0 && _list.SelectedIndex < _items.Count ? _items[_list.SelectedIndex] : null;

    /// <summary>Перерисовать строки без перезаписи полей редактора — иначе теряется каретка во время набора.</summary>
    private void RefreshRows()
    {
        // Assigns a fresh list copy so the rows re-render with the edited values, then restores
        // the index. _loading makes LoadSelected return early, so the field being typed in keeps
        // its text and caret.
        int i = _list.SelectedIndex;
        _loading = true;
        _list.ItemsSource = null;
        _list.ItemsSource = _items.ToList();
        _list.SelectedIndex = i;
        _loading = false;
    }

    private void ReloadList(int select)
    {
        _loading = true;
        _list.ItemsSource = _items.ToList();
        // Clamps the index to the list. After deleting index 2 of three items, select is 2, and
        // Min(1, 2) selects index 1. With an empty list no index is set.
        if (_items.Count > 0) _list.SelectedIndex = System.Math.Max(0, System.Math.Min(_items.Count - 1, select));
        _loading = false;
        // Runs after the flag is cleared, so the editor is filled even if the selection did not
        // change. With no selection it clears and disables the editor.
        LoadSelected();
    }

    private void LoadSelected()
    {
        if (_loading) return;
        var c = Current;
        _loading = true;
        _name.Text = c?.Name ?? "";
        // Line endings are normalised to \n, matching what SaveAll stores.
        _command.Text = (c?.Command ?? "").Replace("\r\n", "\n");
        // Shows Enter as checked when nothing is selected, which matches the default AddNew uses.
        _enter.IsChecked = c?.SendEnter ?? true;
        _loading = false;
        _editor.IsEnabled = c != null;
    }

    private void AddNew()
    {
        _items.Add(new Snippet { Name = "Новый сниппет", Command = "", SendEnter = true });
        ReloadList(_items.Count - 1);
        // Selecting the placeholder name lets typing replace it at once.
        _name.Focus();
        _name.SelectAll();
    }

    private void DeleteSelected()
    {
        int i = _list.SelectedIndex;
        if (i < 0) return;
        _items.RemoveAt(i);
        // ReloadList(i) selects the item that moved into the freed slot. If the deleted item was
        // last, the clamp selects the new last item instead.
        ReloadList(i);
    }

    private void MoveSelected(int delta)
    {
        int i = _list.SelectedIndex, j = i + delta;
        // Does nothing without a selection or at either end of the list. Otherwise it swaps the
        // two neighbours and keeps the moved item selected.
        if (i < 0 || j < 0 || j >= _items.Count) return;
        (_items[i], _items[j]) = (_items[j], _items[i]);
        ReloadList(j);
    }

    private async Task<string> SaveAll()
    {
        var result = new List<Snippet>();
        foreach (var raw in _items)
        {
            string cmd = (raw.Command ?? "").Replace("\r\n", "\n");
            // Snippets whose command is empty or whitespace are skipped and counted as dropped
            // below.
            if (string.IsNullOrWhiteSpace(cmd)) continue;
            string name = (raw.Name ?? "").Trim();
            // A blank name falls back to the first line of the trimmed command. A first line
            // longer than 28 characters becomes its first 28 characters plus "…".
            if (name.Length == 0) { string first = cmd.Trim().Split('\n')[0]; name = first.Length > 28 ? first[..28] + "…" : first; }
            // Id is carried over from the working copy. The saved snippet has its trimmed name and
            // the command with \n line endings.
            result.Add(new Snippet { Id = raw.Id, Name = name, Command = cmd, SendEnter = raw.SendEnter });
        }
        int dropped = _items.Count - result.Count;
        // Declining the prompt returns an empty string before anything is written to the vault. If
        // nothing was dropped, no prompt is shown.
        if (dropped > 0 && !await Msg.Show(this, $"Сниппеты без команды ({dropped}) не сохранятся. Продолжить?",
            "Сниппеты", yesNo: true, danger: true)) return "";
        // Replaces the vault's snippet list as a whole and saves the store, then returns null.
        _store.Vault.Snippets = result;
        _store.Save();
        return null;
    }
}
