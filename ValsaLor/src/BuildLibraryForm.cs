/*
 * A modal window lists the builds discovered under the configured root and the entries of a remote
 * catalog. From it the user can make an installed build active, install a catalog entry, or open a
 * catalog entry's website. RefreshListsAsync fills both ListViews when the form is first shown and
 * again on each refresh click, storing each row's BuildDescriptor or RemoteBuildEntry in its Tag,
 * which the action handlers read back. A shared busy flag, set through SetBusy, blocks the actions
 * while a refresh or an install runs. On a successful activation or install the form sets
 * SelectedRoot and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValsaLor {
internal sealed class BuildLibraryForm : Form {
    /// <summary>
    /// The registry does discovery, catalog loading, activation and installation, while config
    /// supplies the current root path, which is passed to the registry and compared against each
    /// build to highlight the current one.
    /// </summary>
    private readonly BuildRegistry registry;
    private readonly LauncherConfig config;
    private readonly ListView installedList;
    private readonly ListView catalogList;
    private readonly Button activateButton;
    private readonly Button catalogButton;
    private readonly Button refreshButton;
    /// <summary>
    /// These hold the last refresh results and start empty; the catalog status column and
    /// UpdateCatalogButton both match catalog ids against installed, so the two lists must come
    /// from the same refresh.
    /// </summary>
    private IList<BuildDescriptor> installed = new List<BuildDescriptor>();
    private IList<RemoteBuildEntry> catalog = new List<RemoteBuildEntry>();
    /// <summary>
    /// True while a refresh or an install is running; the action handlers check it and return
    /// early.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Stays null unless an activation or install succeeds, and is set before DialogResult becomes
    /// OK.
    /// </summary>
    public string SelectedRoot { get; private set; }

    public BuildLibraryForm(BuildRegistry registry, LauncherConfig config) {
        this.registry = registry;
        this.config = config;
        Text = "BoostPlus · Библиотека сборок";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Sizes below are given in 96-DPI units and scaled with the screen, so at 144 DPI the
        // 1120-pixel width becomes 1680.
        AutoScaleDimensions = new SizeF(96, 96);
        MinimumSize = new Size(900, 560);
        Size = new Size(1120, 700);
        BackColor = Color.FromArgb(12, 16, 21);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);

        var header = new TableLayoutPanel {
            Dock = DockStyle.Top, Height = 108, Padding = new Padding(24, 16, 24, 12),
            ColumnCount = 1, RowCount = 2, BackColor = Color.FromArgb(20, 27, 35)
        };
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        header.Controls.Add(new Label {
            Text = "Библиотека сборок", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft,
            Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.White
        }, 0, 0);
        header.Controls.Add(new Label {
            Text = "BoostPlus хранит сборки отдельно и запускает выбранную установку без переноса пользовательских файлов.",
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, ForeColor = Color.FromArgb(155, 169, 182)
        }, 0, 1);

        var tabs = new TabControl {
            Dock = DockStyle.Fill, Padding = new Point(18, 7)
        };
        var installedPage = new TabPage("Установлено") { BackColor = Color.FromArgb(12, 16, 21), Padding = new Padding(12) };
        var catalogPage = new TabPage("Каталог") { BackColor = Color.FromArgb(12, 16, 21), Padding = new Padding(12) };
        installedList = MakeList();
        installedList.Columns.Add("Сборка", 300);
        installedList.Columns.Add("Версия", 110);
        installedList.Columns.Add("Папка", 560);
        // MultiSelect is off, so the count is 0 or 1, and activation needs exactly one row with no
        // work in progress.
        installedList.SelectedIndexChanged += delegate { activateButton.Enabled = !busy && installedList.SelectedItems.Count == 1; };
        // ActivateSelected rechecks busy and the selection itself, so a double-click during a
        // refresh does nothing.
        installedList.DoubleClick += delegate { ActivateSelected(); };
        catalogList = MakeList();
        catalogList.Columns.Add("Сборка", 300);
        catalogList.Columns.Add("Издатель", 180);
        catalogList.Columns.Add("Статус", 150);
        catalogList.Columns.Add("Описание", 420);
        catalogList.SelectedIndexChanged += delegate { UpdateCatalogButton(); };
        installedPage.Controls.Add(installedList);
        catalogPage.Controls.Add(catalogList);
        tabs.TabPages.Add(installedPage);
        tabs.TabPages.Add(catalogPage);

        // With right-to-left flow the first control added sits at the right edge, so Close ends up
        // rightmost and the refresh button leftmost.
        var buttons = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(18, 13, 18, 10),
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            BackColor = Color.FromArgb(20, 25, 31)
        };
        var close = MakeButton("Закрыть", Color.FromArgb(42, 50, 60), 120);
        // Together with CancelButton below, Escape or Close ends the dialog with Cancel and leaves
        // SelectedRoot unset.
        close.DialogResult = DialogResult.Cancel;
        activateButton = MakeButton("Выбрать и перезапустить", Color.FromArgb(36, 108, 179), 210);
        activateButton.Enabled = false;
        activateButton.Click += delegate { ActivateSelected(); };
        catalogButton = MakeButton("Установить", Color.FromArgb(31, 128, 104), 170);
        catalogButton.Enabled = false;
        catalogButton.Click += async delegate { await InstallOrOpenSelected(); };
        refreshButton = MakeButton("Обновить список", Color.FromArgb(52, 63, 76), 150);
        refreshButton.Click += async delegate { await RefreshListsAsync(); };
        buttons.Controls.Add(close);
        buttons.Controls.Add(activateButton);
        buttons.Controls.Add(catalogButton);
        buttons.Controls.Add(refreshButton);

        // The fill-docked tabs are added first, so they are laid out last and take only the space
        // left between the header and the button bar.
        Controls.Add(tabs); Controls.Add(buttons); Controls.Add(header);
        CancelButton = close;
        // Loading starts on Shown, so the window is already visible while the catalog is awaited.
        Shown += async delegate { await RefreshListsAsync(); };
    }

    /// <summary>
    /// Discovery runs on the UI thread before the catalog is awaited; both lists are then rebuilt
    /// from scratch inside BeginUpdate/EndUpdate.
    /// </summary>
    private async Task RefreshListsAsync() {
        SetBusy(true);
        try {
            installed = registry.Discover(config.RootPath);
            catalog = await registry.LoadRemoteCatalogAsync(config, config.RootPath);
            installedList.BeginUpdate();
            installedList.Items.Clear();
            foreach (var build in installed) {
                var item = new ListViewItem(build.Name);
                item.SubItems.Add(build.Version);
                item.SubItems.Add(build.RootPath);
                item.Tag = build;
                // The build whose folder matches the configured root under SamePath is drawn
                // green.
                if (SamePath(build.RootPath, config.RootPath)) item.ForeColor = Color.FromArgb(91, 214, 139);
                installedList.Items.Add(item);
            }
            installedList.EndUpdate();
            catalogList.BeginUpdate();
            catalogList.Items.Clear();
            foreach (var entry in catalog) {
                // An id match ignores case and takes priority over CanInstall, so catalog id
                // "Alpha" with an installed "alpha" shows as installed.
                bool installedAlready = installed.Any(build => build.Id.Equals(entry.id, StringComparison.OrdinalIgnoreCase));
                var item = new ListViewItem(entry.DisplayName);
                item.SubItems.Add(string.IsNullOrWhiteSpace(entry.publisher) ? "—" : entry.publisher);
                item.SubItems.Add(installedAlready ? "Установлена" : entry.CanInstall ? "Можно установить" : "Скоро");
                item.SubItems.Add(entry.DisplayDescription ?? string.Empty);
                item.Tag = entry;
                catalogList.Items.Add(item);
            }
            // When the catalog has no entries a placeholder row with no Tag is shown; its null Tag
            // makes the handlers treat it as no selection.
            if (catalogList.Items.Count == 0) {
                var item = new ListViewItem("Каталог временно недоступен");
                item.SubItems.Add("BoostPlus"); item.SubItems.Add("Офлайн");
                item.SubItems.Add("Установленные сборки остаются доступны.");
                catalogList.Items.Add(item);
            }
            catalogList.EndUpdate();
        } finally { SetBusy(false); }
    }

    private void ActivateSelected() {
        // Guards again because this is reachable from both the button and a double-click.
        if (busy || installedList.SelectedItems.Count != 1) return;
        BuildDescriptor build = installedList.SelectedItems[0].Tag as BuildDescriptor;
        if (build == null) return;
        // The registry is told first, so SelectedRoot and the OK result are set only if SetActive
        // returns normally.
        registry.SetActive(build);
        SelectedRoot = build.RootPath;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void UpdateCatalogButton() {
        // A placeholder row or an empty selection gives a null entry, which leaves the button
        // disabled.
        RemoteBuildEntry entry = catalogList.SelectedItems.Count == 1 ? catalogList.SelectedItems[0].Tag as RemoteBuildEntry : null;
        bool installedAlready = entry != null && installed.Any(build => build.Id.Equals(entry.id, StringComparison.OrdinalIgnoreCase));
        // Text and enable state follow one table: installed gives a disabled button, installable
        // gives install, and anything else offers the website, enabled only for an https address.
        catalogButton.Text = installedAlready ? "Уже установлена" : entry != null && entry.CanInstall ? "Установить" : "Открыть сайт";
        catalogButton.Enabled = !busy && entry != null && !installedAlready && (entry.CanInstall || TrustedWebAddress(entry.website) != null);
    }

    private async Task InstallOrOpenSelected() {
        if (busy || catalogList.SelectedItems.Count != 1) return;
        RemoteBuildEntry entry = catalogList.SelectedItems[0].Tag as RemoteBuildEntry;
        if (entry == null) return;
        // Entries that cannot be installed only open their website through the shell, and only
        // when TrustedWebAddress accepts it; otherwise nothing happens.
        if (!entry.CanInstall) {
            Uri website = TrustedWebAddress(entry.website);
            if (website != null) Process.Start(new ProcessStartInfo { FileName = website.AbsoluteUri, UseShellExecute = true });
            return;
        }
        // The user confirms before SetBusy, so declining leaves every state untouched.
        if (MessageBox.Show("Установить «" + entry.DisplayName + "» в отдельную папку BoostPlus?", "BoostPlus · установка сборки", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        SetBusy(true);
        try {
            // The transfer dialog is shown modeless over this form; its SetStatus receives
            // progress text and its Token cancels the install, and the inner finally closes it
            // whether the install succeeds or throws.
            using (var transfer = new TransferDialog("BoostPlus · установка", "Подготовка сборки…")) {
                transfer.Show(this);
                try {
                    BuildDescriptor installedBuild = await registry.InstallAsync(entry, config, transfer.SetStatus, transfer.Token);
                    SelectedRoot = installedBuild.RootPath;
                    DialogResult = DialogResult.OK;
                    Close();
                } finally { transfer.Close(); }
            }
        } catch (OperationCanceledException) {
            MessageBox.Show("Установка отменена. Существующие сборки не изменены.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "BoostPlus · установка не выполнена", MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally { SetBusy(false); }
    }

    /// <summary>
    /// Disables both lists and refresh while busy and recomputes both action buttons, so clearing
    /// busy also restores their enabled state from the current selection.
    /// </summary>
    private void SetBusy(bool value) {
        busy = value;
        UseWaitCursor = value;
        refreshButton.Enabled = !value;
        installedList.Enabled = !value;
        catalogList.Enabled = !value;
        activateButton.Enabled = !value && installedList.SelectedItems.Count == 1;
        UpdateCatalogButton();
    }

    private static Uri TrustedWebAddress(string value) {
        Uri result;
        return Uri.TryCreate(value, UriKind.Absolute, out result) && result.Scheme == Uri.UriSchemeHttps ? result : null;
    }

    private static ListView MakeList() {
        return new ListView {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(16, 21, 27), ForeColor = Color.FromArgb(235, 240, 244),
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };
    }

    private static Button MakeButton(string text, Color color, int width) {
        Button button = new Button {
            Text = text, Width = width, Height = 38, FlatStyle = FlatStyle.Flat,
            BackColor = color, ForeColor = Color.White, Margin = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Both paths are expanded with GetFullPath and stripped of trailing separators before a
    /// case-insensitive compare, so "C:\Games\" matches "c:\games". Any exception from GetFullPath,
    /// such as a null or invalid path, yields false.
    /// </summary>
    private static bool SamePath(string left, string right) {
        try {
            return Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Equals(Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }
}
}
