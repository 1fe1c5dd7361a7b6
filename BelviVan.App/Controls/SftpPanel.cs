/*
 * Browses a remote filesystem through an SftpClient passed to Attach, showing a directory list, a
 * path box, a status line and a transfer progress strip. Navigation lists the directory in a
 * thread-pool task under _cdGate and posts the result to the UI thread. There a sequence number,
 * _navSeq, drops any result that a later navigation or Detach has superseded. Mutating actions
 * (new folder, rename, delete, download, upload) gather input on the UI thread and then go through
 * RunOp. RunOp allows one SftpOperation at a time in _op, drives the strip from its Progress
 * events and refreshes the listing with the outcome as the status. Files dropped on the list go
 * through the same Upload path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Renci.SshNet;
using BelviVan.App.Dialogs;
using SelnoNex.Ssh;

namespace BelviVan.App.Controls
{
    /// <summary>
    /// The file-browser side panel: a separate Renci.SshNet.SftpClient beside the shell.
    /// Listing, navigation, transfers with a progress strip.
    /// </summary>
    internal sealed class SftpPanel : Border
    {
        /// <summary>
        /// Multi-select list bound to _entries; its selection is the input for every file
        /// operation.
        /// </summary>
        private readonly ListBox _list;
        private readonly TextBox _path;
        private readonly TextBlock _status;
        private readonly Border _strip;
        private readonly TextBlock _stripText, _stripDetail;
        private readonly ProgressBar _bar;
        /// <summary>
        /// Overlay shown only while a drag carrying files is acceptable; it is not hit-testable, so
        /// the drop still reaches the list beneath.
        /// </summary>
        private readonly Border _dropHint;

        /// <summary>
        /// Null when detached, and most actions return early on null. After Attach the panel owns
        /// the client, and Detach disconnects and disposes it.
        /// </summary>
        private SftpClient? _client;
        /// <summary>
        /// Set only by Populate, so it holds the path the listing resolved rather than whatever was
        /// typed into the path box.
        /// </summary>
        private string _cwd = "/";
        private readonly object _cdGate = new();   // one directory change at a time on the lane
        /// <summary>
        /// Incremented by every navigation and by Detach. A posted listing or error is applied only
        /// if the value it captured still matches.
        /// </summary>
        private int _navSeq;
        /// <summary>
        /// The running operation; non-null means busy. It is assigned and cleared only on the UI
        /// thread.
        /// </summary>
        private SftpOperation? _op;
        private List<RemoteEntry> _entries = new();
        /// <summary>
        /// Kept so the temporary drag text, which OnDragOver writes straight into _status, can be
        /// restored on leave or drop.
        /// </summary>
        private string _lastStatus = "SFTP";
        /// <summary>
        /// Entry name to select after the next Populate. The after callbacks of NewFolder and
        /// Rename set it, and Populate consumes it once.
        /// </summary>
        private string? _selectAfter;

        /// <summary>Raised when the user closes the panel (✕).</summary>
        public event Action? CloseRequested;

        public bool Busy => _op != null;
        public string CurrentDirectory => _cwd;
        public bool Attached => _client != null;

        /// <summary>
        /// Null when the panel is not hosted in a Window. Dialogs then get a null owner, and
        /// Download and UploadDialog return because there is no StorageProvider.
        /// </summary>
        private Window? Owner => TopLevel.GetTopLevel(this) as Window;

        /// <summary>
        /// Builds the layout as a DockPanel. Docked parts are added before the file area, which is
        /// added last so it fills the remaining space.
        /// </summary>
        public SftpPanel()
        {
            Background = Skin.B(Skin.Sidebar);
            BorderBrush = Skin.B(Skin.Border);
            BorderThickness = new Thickness(1, 0, 0, 0);

            var dock = new DockPanel();

            // ---- header: title, navigation and panel actions ----
            var top = new StackPanel { Margin = new Thickness(12, 10), Spacing = 10 };
            // Three columns: title, a stretching tool row, and the close button on the right.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            head.Children.Add(new TextBlock
            {
                Text = "SFTP", FontWeight = FontWeight.SemiBold, FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 14, 0),
            });

            var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            tools.Children.Add(IconBtn("M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z", $"Вверх (Backspace, {Skin.Cmd}↑)", GoUp));
            tools.Children.Add(IconBtn("M17.65,6.35C16.2,4.9 14.21,4 12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20C15.73,20 18.84,17.45 19.73,14H17.65C16.83,16.33 14.61,18 12,18A6,6 0 0,1 6,12A6,6 0 0,1 12,6C13.66,6 15.14,6.69 16.22,7.78L13,11H20V4L17.65,6.35Z", $"Обновить (F5, {Skin.Cmd}R)", RefreshList));
            tools.Children.Add(IconBtn("M10,4L12,6H20A2,2 0 0,1 22,8V18A2,2 0 0,1 20,20H4C2.89,20 2,19.1 2,18V6C2,4.89 2.89,4 4,4H10M15,9V12H12V14H15V17H17V14H20V12H17V9H15Z", $"Новая папка (F7, ⇧{Skin.Cmd}N)", () => _ = NewFolder()));
            tools.Children.Add(IconBtn("M9,16V10H5L12,3L19,10H15V16H9M5,20V18H19V20H5Z", "Загрузить файлы сюда…", () => _ = UploadDialog()));
            tools.Children.Add(IconBtn("M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z", "Скачать выделенное…", () => _ = Download()));
            tools.Children.Add(IconBtn("M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.12,5.12L18.87,8.87M3,17.25V21H6.75L17.81,9.93L14.06,6.18L3,17.25Z", "Переименовать (F2)", () => _ = Rename()));
            var delete = IconBtn("M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19Z", $"Удалить (Delete, {Skin.Cmd}⌫)", () => _ = DeleteSelected());
            delete.Classes.Add("danger");
            tools.Children.Add(delete);
            Grid.SetColumn(tools, 1);
            head.Children.Add(tools);

            var close = IconBtn("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z", "Закрыть панель SFTP", () => CloseRequested?.Invoke());
            Grid.SetColumn(close, 2);
            head.Children.Add(close);
            top.Children.Add(head);

            // Enter navigates to the typed text. If the listing fails, the error path puts _cwd
            // back into this box.
            _path = Skin.Input("Путь…", false);
            _path.MinHeight = 36; _path.Padding = new Thickness(10, 7, 10, 6);
            _path.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { e.Handled = true; Navigate(_path.Text); }
            };
            top.Children.Add(_path);

            var head2 = new Border { Child = top, BorderBrush = Skin.B(Skin.Border), BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(head2, Dock.Top);
            dock.Children.Add(head2);

            // ---- status line (bottom) ----
            _status = new TextBlock
            {
                Text = "SFTP", FontSize = 11.5,
                Foreground = Skin.B(Skin.Muted),
                Margin = new Thickness(12, 6, 12, 7),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Docked bottom before the strip, so the status line sits lowest and the strip appears
            // just above it.
            DockPanel.SetDock(_status, Dock.Bottom);
            dock.Children.Add(_status);

            // ---- transfer strip (bottom, above status) ----
            var strip = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
            _stripText = new TextBlock
            {
                FontSize = 12, Foreground = Skin.B(Skin.Text), TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _stripDetail = new TextBlock
            {
                FontSize = 11.5, Foreground = Skin.B(Skin.Muted),
                Margin = new Thickness(0, 2, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetRow(_stripDetail, 1);
            // Range 0..1 matches the fraction that operations report through ShowStrip.
            _bar = new ProgressBar { Minimum = 0, Maximum = 1 };
            Grid.SetRow(_bar, 2);
            Grid.SetColumnSpan(_bar, 2);
            // Cancel only signals the operation's token. RunOp's completion then reports the
            // outcome as cancelled.
            var cancel = Skin.Btn("Отмена", () => _op?.Cts.Cancel(), null);
            cancel.MinHeight = 28; cancel.Height = 28; cancel.FontSize = 12;
            cancel.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(cancel, 1);
            Grid.SetRowSpan(cancel, 2);
            strip.Children.Add(_stripText);
            strip.Children.Add(_stripDetail);
            strip.Children.Add(_bar);
            strip.Children.Add(cancel);
            _strip = new Border
            {
                Child = strip, Background = Skin.B(Skin.Surface),
                BorderBrush = Skin.B(Skin.Border), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 8, 12, 10), IsVisible = false,
            };
            DockPanel.SetDock(_strip, Dock.Bottom);
            dock.Children.Add(_strip);

            // ---- column header ----
            var header = Row("Имя", "Размер", "Изменён", header: true);
            var head3 = new Border
            {
                Child = header, Background = Skin.B(Skin.Surface),
                BorderBrush = Skin.B(Skin.Border), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6),
            };
            DockPanel.SetDock(head3, Dock.Top);
            dock.Children.Add(head3);

            // ---- file list + drop target ----
            _list = new ListBox
            {
                Background = Skin.B(Skin.Bg),
                SelectionMode = SelectionMode.Multiple,
                ItemTemplate = new FuncDataTemplate<RemoteEntry>((e, _) => ItemRow(e), supportsRecycling: false),
            };
            _list.Name = "SftpList";
            _list.DoubleTapped += (_, _) => OpenSelected();
            _list.KeyDown += OnListKey;
            _list.ContextMenu = BuildMenu();

            // Handlers are registered for Direct and Bubble routing, so drag events raised on the
            // list itself or bubbling up from its rows both arrive.
            DragDrop.SetAllowDrop(_list, true);
            _list.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            _list.AddHandler(DragDrop.DragEnterEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Leaving hides the hint and restores the remembered status, which OnDragOver
            // overwrote without recording.
            _list.AddHandler(DragDrop.DragLeaveEvent, (_, _) => { _dropHint.IsVisible = false; SetStatus(_lastStatus); }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            _list.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            _dropHint = new Border
            {
                IsVisible = false, IsHitTestVisible = false,
                BorderBrush = Skin.B(Skin.Accent), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(6),
                Background = Skin.B(Skin.Accent, 24),
            };
            // The hint is added after the list in a single-cell Grid, so it draws over the list.
            var area = new Grid();
            area.Children.Add(_list);
            area.Children.Add(_dropHint);
            dock.Children.Add(area);

            Child = dock;
        }

        // ---------------------------------------------------------------------
        // Wiring (called by Workspace)
        // ---------------------------------------------------------------------

        /// <summary>Attach a connected client; navigates home.</summary>
        public void Attach(SftpClient client)
        {
            // Detach runs first so any previous client's operation is cancelled and its pending
            // listings are invalidated. If WorkingDirectory throws, the panel starts at "/".
            Detach();
            _client = client;
            string home = "/";
            try { home = _client.WorkingDirectory; } catch { }
            Navigate(home);
        }

        public void Detach()
        {
            // Only cancellation is requested here. _op is cleared later by RunOp's completion, not
            // by Detach.
            try { _op?.Cts.Cancel(); } catch { }
            var c = _client;
            _client = null;
            // Invalidates any listing still in flight for the old client.
            _navSeq++;
            // Disconnect and Dispose run off the UI thread, and their exceptions are swallowed.
            if (c != null)
                Task.Run(() =>
                {
                    try { c.Disconnect(); } catch { }
                    try { c.Dispose(); } catch { }
                });
            _entries = new List<RemoteEntry>();
            _list.ItemsSource = _entries;
            SetStatus("SFTP отключён");
        }

        /// <summary>Re-reads the current directory.</summary>
        public void RefreshList() => Navigate(_cwd);

        public void Navigate(string path) => NavigateThen(path, null);

        /// <summary>
        /// A null status means a plain navigation that shows a loading message. A non-null status
        /// comes from RunOp and becomes the final status whether the listing succeeds, fails, or
        /// there is no connected client.
        /// </summary>
        private void NavigateThen(string path, string? status)
        {
            var client = _client;
            if (client == null || !client.IsConnected)
            {
                if (status != null) SetStatus(status);
                return;
            }
            if (string.IsNullOrWhiteSpace(path)) path = "/";
            // Example: navigating to A takes seq 5, then B takes 6. If A's listing finishes after
            // B's, 5 != 6 and A's result is discarded.
            int seq = ++_navSeq;
            if (status == null) SetStatus($"Загрузка {path}…");
            Task.Run(() =>
            {
                try
                {
                    string cwd;
                    List<RemoteEntry> entries;
                    // Uses the captured client, because Detach may set _client to null while this
                    // task runs.
                    lock (_cdGate)
                        entries = SftpOps.List(client, path, out cwd);
                    Post(() =>
                    {
                        if (seq != _navSeq) return;   // a newer navigation wins regardless of timing
                        Populate(cwd, entries);
                        if (status != null) SetStatus(status);
                    });
                }
                catch (Exception e)
                {
                    Post(() =>
                    {
                        if (seq != _navSeq) return;
                        // After an operation the operation's result is shown instead of the
                        // listing error. The path box reverts because _cwd did not change.
                        SetStatus(status ?? "Ошибка: " + e.Message);
                        _path.Text = _cwd;
                    });
                }
            });
        }

        /// <summary>
        /// Replaces the list with a fresh listing and decides which entries become selected again.
        /// </summary>
        private void Populate(string cwd, List<RemoteEntry> entries)
        {
            var keep = new HashSet<string>(SelectedEntries().Select(e => e.Name));
            // Compared before _cwd is overwritten, so a refresh of the same directory can keep its
            // selection.
            bool sameDir = cwd == _cwd;
            _cwd = cwd;
            _path.Text = cwd;
            // Adds a synthetic ".." entry pointing at the parent, except at root or when the
            // listing already holds a parent entry.
            if (cwd != "/" && !entries.Any(e => e.IsParent))
                entries.Insert(0, new RemoteEntry { Name = "..", FullName = SftpOps.Parent(cwd), IsDirectory = true });
            _entries = entries;
            _list.ItemsSource = entries;
            // _selectAfter wins and is scrolled into view. Otherwise the old names are reselected
            // only in the same directory. Example: with a.txt and b selected, refreshing /srv
            // reselects both; opening /srv/b selects nothing.
            string? keepOne = _selectAfter;
            _selectAfter = null;
            foreach (var e in entries)
                if ((keepOne != null && e.Name == keepOne) || (keepOne == null && sameDir && keep.Contains(e.Name)))
                {
                    _list.SelectedItems.Add(e);
                    if (keepOne != null) _list.ScrollIntoView(e);
                }
            // The directory count excludes entries flagged IsParent.
            int files = entries.Count(e => !e.IsDirectory), dirs = entries.Count(e => e.IsDirectory && !e.IsParent);
            SetStatus($"{dirs} папок · {files} файлов");
        }

        /// <summary>
        /// Snapshot taken before any dialog awaits. It leaves out parent entries, so no operation
        /// acts on "..".
        /// </summary>
        private List<RemoteEntry> SelectedEntries() =>
            (_list.SelectedItems?.OfType<RemoteEntry>() ?? Enumerable.Empty<RemoteEntry>())
            .Where(e => !e.IsParent).ToList();

        /// <summary>
        /// Takes the first selected item, parent entries included. Parent goes up, directory opens,
        /// file starts a download.
        /// </summary>
        private void OpenSelected()
        {
            var f = _list.SelectedItems?.OfType<RemoteEntry>().FirstOrDefault();
            if (f == null) return;
            if (f.IsParent) GoUp();
            else if (f.IsDirectory) Navigate(f.FullName);
            else
            {
                _ = Download();   // file → download chooser
            }
        }

        /// <summary>
        /// At root, or with no current path, there is nothing above, so this does nothing.
        /// </summary>
        private void GoUp()
        {
            if (_cwd == "/" || string.IsNullOrEmpty(_cwd)) return;
            Navigate(SftpOps.Parent(_cwd));
        }

        // ---------------------------------------------------------------------
        // Keyboard + menus
        // ---------------------------------------------------------------------

        private void OnListKey(object? sender, KeyEventArgs e)
        {
            // The command modifier is Meta on macOS and Control elsewhere.
            bool cmd = e.KeyModifiers.HasFlag(Skin.Mac ? KeyModifiers.Meta : KeyModifiers.Control);
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            bool handled = true;
            // Delete and Cmd+Backspace are checked before plain Backspace, so Cmd+Backspace
            // deletes instead of going up.
            if (e.Key == Key.Delete || (cmd && e.Key == Key.Back)) _ = DeleteSelected();
            else if (e.Key == Key.F2) _ = Rename();
            else if (e.Key == Key.F7 || (cmd && shift && e.Key == Key.N)) _ = NewFolder();
            else if (e.Key == Key.F5 || (cmd && e.Key == Key.R)) RefreshList();
            else if (e.Key == Key.Enter || (cmd && e.Key == Key.Down)) OpenSelected();
            else if (e.Key == Key.Back || (cmd && e.Key == Key.Up)) GoUp();
            else if (e.Key == Key.Escape && _op != null) _op.Cts.Cancel();
            else if (cmd && e.Key == Key.A)
            {
                _list.SelectedItems.Clear();
                foreach (var f in _entries.Where(x => !x.IsParent)) _list.SelectedItems.Add(f);
            }
            else handled = false;
            if (handled) e.Handled = true;
        }

        /// <summary>
        /// The local Item helper adds each entry to the menu and returns it, so Opening can toggle
        /// it.
        /// </summary>
        private ContextMenu BuildMenu()
        {
            var m = new ContextMenu();
            MenuItem Item(string text, Action a, string? gesture = null)
            {
                var i = new MenuItem { Header = text, InputGesture = gesture == null ? null : KeyGesture.Parse(gesture) };
                i.Click += (_, _) => a();
                m.Items.Add(i);
                return i;
            }
            var open = Item("Открыть", OpenSelected, "Enter");
            var dl = Item("Скачать…", () => _ = Download());
            var ul = Item("Загрузить сюда…", () => _ = UploadDialog());
            m.Items.Add(new Separator());
            var ren = Item("Переименовать", () => _ = Rename(), "F2");
            var mk = Item("Новая папка", () => _ = NewFolder(), "F7");
            var del = Item("Удалить", () => _ = DeleteSelected(), "Delete");
            del.Foreground = Skin.B(Skin.Danger);
            m.Items.Add(new Separator());
            Item("Копировать путь", () => _ = CopyPath());
            var refresh = Item("Обновить", RefreshList, "F5");

            // Enablement is recomputed on every opening. Open counts the raw selection, so a lone
            // ".." still enables it.
            m.Opening += (_, e) =>
            {
                var sel = SelectedEntries();
                bool conn = _client != null;
                bool idle = _op == null;
                open.IsEnabled = (_list.SelectedItems?.Count ?? 0) == 1;
                dl.IsEnabled = conn && idle && sel.Count > 0;
                ul.IsEnabled = conn && idle;
                ren.IsEnabled = conn && idle && sel.Count == 1;
                mk.IsEnabled = conn && idle;
                del.IsEnabled = conn && idle && sel.Count > 0;
                refresh.IsEnabled = conn;
            };
            return m;
        }

        /// <summary>
        /// With nothing selected it copies the current directory; otherwise each full path on its
        /// own line. A clipboard failure goes to the status line.
        /// </summary>
        private async Task CopyPath()
        {
            var sel = SelectedEntries();
            string text = sel.Count == 0 ? _cwd : string.Join("\n", sel.Select(f => f.FullName));
            try { await (TopLevel.GetTopLevel(this)!.Clipboard!).SetTextAsync(text); }
            catch (Exception e) { SetStatus("Ошибка: " + e.Message); return; }
            SetStatus("Путь скопирован");
        }

        // ---------------------------------------------------------------------
        // Mutating operations
        // ---------------------------------------------------------------------

        private async Task NewFolder()
        {
            if (_client == null || _op != null) return;
            // The dialog validates with SftpOps.CheckName and returns null when cancelled.
            string? name = await InputDialog.Ask(Owner, "Новая папка", $"Имя папки в {_cwd}", "", "new-folder", SftpOps.CheckName);
            if (name == null) return;
            string path = SftpOps.Join(_cwd, name);
            // RunOp invokes after before its refresh, so the new folder is selected in the updated
            // listing.
            RunOp("Создание папки " + name, op => SftpOps.CreateDirectory(op, path, name), after: () => _selectAfter = name);
        }

        private async Task Rename()
        {
            if (_client == null || _op != null) return;
            var sel = SelectedEntries();
            if (sel.Count != 1) return;
            var f = sel[0];
            string? name = await InputDialog.Ask(Owner, "Переименовать", $"Новое имя для «{f.Name}»",
                f.Name, null, SftpOps.CheckName);
            // Cancelled or unchanged names skip the operation.
            if (name == null || name == f.Name) return;
            // The target sits in _cwd, so renaming stays within the current directory.
            string to = SftpOps.Join(_cwd, name);
            RunOp("Переименование", op => SftpOps.Rename(op, f, to, name), after: () => _selectAfter = name);
        }

        private async Task DeleteSelected()
        {
            if (_client == null || _op != null) return;
            var sel = SelectedEntries();
            // The whole batch is refused if any entry has an empty path or is "/".
            if (sel.Count == 0 || sel.Any(f => string.IsNullOrEmpty(f.FullName) || f.FullName == "/")) return;
            // The confirmation lists at most eight entries, each labelled as a directory with
            // contents, a symbolic link, or a file with its size. Example: 11 selected gives 8
            // lines plus a "3 more" line.
            var lines = sel.Take(8).Select(f => f.IsDirectory && !f.IsSymbolicLink
                ? $"•  {f.Name}/  — папка со всем содержимым"
                : $"•  {f.Name}" + (f.IsSymbolicLink ? "  — ссылка (цель не трогаем)" : "  — " + SftpOps.FormatSize(f.Length)));
            string text = "Удалить с сервера безвозвратно?\n" + _cwd + "\n\n" + string.Join("\n", lines);
            if (sel.Count > 8) text += $"\n…и ещё {sel.Count - 8}";
            if (!await Msg.Show(Owner, text, "Удаление", true, true)) return;
            // sel was captured before the dialog, so later selection changes do not alter what is
            // deleted.
            RunOp("Удаление", op => SftpOps.Delete(op, sel));
        }

        private async Task Download()
        {
            if (_client == null || _op != null) return;
            var sel = SelectedEntries();
            if (sel.Count == 0) return;
            var provider = Owner?.StorageProvider;
            if (provider == null) return;
            var plan = new List<KeyValuePair<RemoteEntry, string>>();
            // A single file gets a save picker. Anything else gets a folder picker, and each entry
            // goes to dir/SafeLocalName(name). A pick without a local path aborts.
            if (sel.Count == 1 && !sel[0].IsDirectory)
            {
                var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Скачать файл", SuggestedFileName = SftpOps.SafeLocalName(sel[0].Name),
                    ShowOverwritePrompt = true,
                });
                string? local = file?.TryGetLocalPath();
                if (local == null) return;
                plan.Add(new(sel[0], local));
            }
            else
            {
                var folder = (await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                { Title = $"Куда скачать ({sel.Count} объектов)", AllowMultiple = false }))?.FirstOrDefault();
                string? dir = folder?.TryGetLocalPath();
                if (dir == null) return;
                foreach (var f in sel)
                    plan.Add(new(f, Path.Combine(dir, SftpOps.SafeLocalName(f.Name))));
            }
            // refresh is false because downloading leaves the remote directory unchanged; the
            // result goes straight to the status line.
            RunOp("Скачивание", op => SftpOps.Download(op, plan), refresh: false);
        }

        private async Task UploadDialog()
        {
            if (_client == null || _op != null) return;
            var provider = Owner?.StorageProvider;
            if (provider == null) return;
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            { Title = "Загрузить в " + _cwd, AllowMultiple = true });
            // Picked items without a local filesystem path are dropped.
            var paths = files?.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToList();
            if (paths == null || paths.Count == 0) return;
            await Upload(paths!);
        }

        /// <summary>Upload a batch of local paths into the current directory (picker or DnD).</summary>
        public async Task Upload(IList<string> localPaths)
        {
            // Unlike the other actions, a busy panel reports that it is busy here instead of
            // returning silently.
            if (_client == null || localPaths == null || localPaths.Count == 0) return;
            if (_op != null) { SetStatus("Дождитесь окончания текущей операции"); return; }
            var existing = new HashSet<string>(_entries.Select(e => e.Name));
            // Trailing separators are trimmed so a folder path yields its own name. Example:
            // "/home/u/docs/" gives "docs", compared against the names currently listed.
            var clashes = localPaths.Select(p => Path.GetFileName(p.TrimEnd('/', '\\'))).Where(existing.Contains).ToList();
            // Declining the replace prompt cancels the whole batch, not just the clashing items.
            if (clashes.Count > 0 && !await Msg.Show(Owner,
                    "В " + _cwd + " уже есть:\n" + string.Join("\n", clashes.Take(8).Select(n => "•  " + n)) +
                    (clashes.Count > 8 ? $"\n…и ещё {clashes.Count - 8}" : "") + "\n\nЗаменить?", "Загрузка",
                    true, false))
                return;
            // Captured now, so a later navigation cannot change where the files go.
            string target = _cwd;
            RunOp("Загрузка", op => SftpOps.Upload(op, localPaths, target));
        }

        // ---------------------------------------------------------------------
        // Drag and drop (Direct + Bubble)
        // ---------------------------------------------------------------------

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            // Copy is accepted only when attached, idle and carrying files. The hint text is
            // written straight to _status so _lastStatus still holds the text to restore.
            bool ok = _client != null && _op == null && e.Data.Contains(DataFormats.Files);
            e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            _dropHint.IsVisible = ok;
            if (ok) _status.Text = "Отпустите, чтобы загрузить в " + _cwd;
            e.Handled = true;
        }

        private void OnDrop(object? sender, DragEventArgs e)
        {
            _dropHint.IsVisible = false;
            SetStatus(_lastStatus);
            var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToList();
            if (paths == null || paths.Count == 0) return;
            // Upload is queued on the UI thread and runs after this handler returns.
            Dispatcher.UIThread.Post(() => _ = Upload(paths!));
        }

        // ---------------------------------------------------------------------
        // Operation plumbing
        // ---------------------------------------------------------------------

        private void RunOp(string label, Action<SftpOperation> work, Action? after = null, bool refresh = true)
        {
            var client = _client;
            if (client == null) return;
            if (_op != null) { SetStatus("Дождитесь окончания текущей операции"); return; }
            var op = new SftpOperation(client, label);
            _op = op;
            ShowStrip(label, -1, "");
            op.Progress += (t, f, d) => Post(() => { if (_op == op) ShowStrip(t, f, d); });
            Task.Run(() =>
            {
                string? error = null;
                bool cancelled = false;
                // Any exception other than OperationCanceledException also counts as cancelled
                // when cancellation was requested; otherwise its message becomes the error.
                try { work(op); }
                catch (OperationCanceledException) { cancelled = true; }
                catch (Exception e)
                {
                    if (op.Token.IsCancellationRequested) cancelled = true;
                    else error = e.Message;
                }
                Post(() =>
                {
                    // Runs on the UI thread: clears _op only if it is still this operation,
                    // disposes it, hides the strip and builds the result from cancelled, Summary
                    // or error. The listing refreshes only if still attached, with the result as
                    // the final status.
                    if (_op == op) _op = null;
                    op.Dispose();
                    _strip.IsVisible = false;
                    string result = cancelled ? label + " — отменено"
                        : error == null ? (op.Summary ?? label + " — готово")
                        : "Ошибка: " + error;
                    after?.Invoke();
                    if (refresh && _client != null) NavigateThen(_cwd, result);
                    else SetStatus(result);
                });
            });
        }

        /// <summary>
        /// A negative fraction switches the bar to indeterminate; otherwise the value is capped at
        /// 1, so 1.2 shows as full.
        /// </summary>
        private void ShowStrip(string text, double fraction, string detail)
        {
            _stripText.Text = text ?? "";
            _stripDetail.Text = detail ?? "";
            _bar.IsIndeterminate = fraction < 0;
            if (fraction >= 0) _bar.Value = Math.Min(1, fraction);
            _strip.IsVisible = true;
        }

        /// <summary>
        /// Records the text as _lastStatus so drag feedback can later restore it.
        /// </summary>
        private void SetStatus(string text)
        {
            _lastStatus = text ?? "";
            _status.Text = _lastStatus;
        }

        private static void Post(Action a) => Dispatcher.UIThread.Post(a);

        // ---------------------------------------------------------------------
        // Item templates
        // ---------------------------------------------------------------------

        private static Button IconBtn(string icon, string tip, Action click)
        {
            var b = new Button { Content = Skin.Icon(icon, 16) };
            b.Classes.Add("icon");
            b.Click += (_, _) => click();
            ToolTip.SetTip(b, tip);
            AutomationProperties.SetName(b, tip);
            return b;
        }

        private static Grid Row(string name, string size, string date, bool header)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,80,118") };
            grid.Margin = new Thickness(header ? 12 : 0, 0, 8, 0);
            var muted = Skin.B(Skin.Muted);
            grid.Children.Add(new TextBlock { Text = name, FontSize = 11.5, Foreground = muted });
            var s = new TextBlock { Text = size, FontSize = 11.5, Foreground = muted, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 10, 0) };
            Grid.SetColumn(s, 1);
            grid.Children.Add(s);
            var d = new TextBlock { Text = date, FontSize = 11.5, Foreground = muted };
            Grid.SetColumn(d, 2);
            grid.Children.Add(d);
            return grid;
        }

        /// <summary>
        /// A null item yields an empty Panel. Icons are chosen in order: parent, non-directory
        /// symlink, directory, file, so symlinked directories show the directory icon.
        /// </summary>
        private static Control ItemRow(RemoteEntry? e)
        {
            if (e == null) return new Panel();
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("26,*,80,118"), Height = 28, Margin = new Thickness(8, 0, 8, 0) };
            var icon = Skin.Icon(
                e.IsParent ? "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z"
                : e.IsSymbolicLink && !e.IsDirectory ? "M3.9,12C3.9,10.29 5.29,8.9 7,8.9H11V7H7A5,5 0 0,0 2,12A5,5 0 0,0 7,17H11V15.1H7C5.29,15.1 3.9,13.71 3.9,12M8,13H16V11H8V13M17,7H13V8.9H17C18.71,8.9 20.1,10.29 20.1,12C20.1,13.71 18.71,15.1 17,15.1H13V17H17A5,5 0 0,0 22,12A5,5 0 0,0 17,7Z"
                : e.IsDirectory ? "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"
                : "M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M18,20H6V4H13V9H18V20Z", 15);
            icon.Foreground = Skin.B(e.IsDirectory ? Skin.Accent : Skin.Muted);
            icon.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(icon);
            var name = new TextBlock { Text = e.Name, FontSize = 12.5 };
            name.Foreground = e.IsDirectory ? Skin.B(Color.FromRgb(0xC4, 0x8C, 0xFF)) : Skin.B(Skin.Text);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
            // Empty for the parent entry, a fixed word for directories and the formatted length
            // for files.
            var size = new TextBlock
            {
                Text = e.IsParent ? "" : e.IsDirectory ? "папка" : SftpOps.FormatSize(e.Length),
                FontSize = 11.5, Foreground = Skin.B(Skin.Muted),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(size, 2);
            grid.Children.Add(size);
            // LastWriteTime is shown as day.month.year hours:minutes, and left blank for the
            // parent entry.
            var date = new TextBlock
            {
                Text = e.IsParent ? "" : e.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                FontSize = 11.5, Foreground = Skin.B(Skin.Muted), VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(date, 3);
            grid.Children.Add(date);
            // Full path in the tooltip.
            ToolTip.SetTip(grid, e.FullName);
            return grid;
        }
    }
}
