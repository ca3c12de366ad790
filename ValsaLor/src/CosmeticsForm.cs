/*
 * Shows the workshop window, where the user picks one cosmetic profile per category and applies
 * it, or restores every original, through a CosmeticManager rooted at the launcher's folder. The
 * constructor builds a header, a category bar, a card panel and a status footer, then loads the
 * Players category once the window is shown. Category buttons and apply requests from cards all go
 * through ShowCategory, which rebuilds the cards from the catalog and the manager's saved choice.
 * Apply and restore run the manager on a background task while the shared operationInProgress flag
 * locks the controls and blocks closing. Resize handlers recompute button widths and card columns,
 * and RunLayoutSelfTest checks those rules at fixed window sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValsaLor
{
    internal sealed class CosmeticsForm : Form
    {
        private readonly LauncherConfig config;
        private readonly CosmeticManager manager;
        private readonly FlowLayoutPanel cards;
        private readonly Label status;
        private FlowLayoutPanel categoryBar;
        private Button backButton;
        private Button restoreButton;
        private Label headerTitle;
        private Label headerSubtitle;
        /// <summary>
        /// Category id to its bar button, filled in BuildCategories; ShowCategory uses it to
        /// highlight the selected category, and its count sets the width of each button.
        /// </summary>
        private readonly Dictionary<string, Button> categoryButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Remembered so RestoreAll can rebuild whichever category is on screen after the rollback.
        /// </summary>
        private string selectedCategory = CosmeticCatalog.Players;
        /// <summary>
        /// Set only by SetOperationState; while true, new apply or restore requests return at once
        /// and the window refuses to close.
        /// </summary>
        private bool operationInProgress;

        public CosmeticsForm(LauncherConfig config)
        {
            this.config = config;
            manager = new CosmeticManager(config.RootPath);
            // Runs before any card is built, so that SelectedProfile and Apply work against an
            // existing configuration.
            manager.EnsureConfiguration();

            Text = "BoostPlus · Мастерская";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            MinimumSize = new Size(980, 620);
            Size = InitialWindowSize();
            BackColor = Color.FromArgb(12, 16, 21);
            ForeColor = Color.FromArgb(240, 244, 247);
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            KeyPreview = true;
            // A missing or unreadable icon is ignored and the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Control header = BuildHeader();
            Control categories = BuildCategories();

            cards = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                Padding = new Padding(18, 16, 8, 18),
                BackColor = Color.FromArgb(12, 16, 21)
            };
            // Card widths depend on the panel's width, so every resize of the card area recomputes
            // them.
            cards.Resize += delegate { ResizeCards(); };

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                BackColor = Color.FromArgb(20, 25, 31)
            };
            status = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20, 0, 20, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(155, 169, 182),
                Text = "Выберите профиль. Изменения применяются до запуска игры."
            };
            footer.Controls.Add(status);

            // WinForms docks controls from the last added to the first, so the header takes the
            // top edge, the category bar sits under it, the footer takes the bottom and the fill
            // panel added first gets what is left.
            Controls.Add(cards);
            Controls.Add(footer);
            Controls.Add(categories);
            Controls.Add(header);
            // backButton exists only after BuildHeader has run, so this assignment must follow it;
            // pressing Esc then acts as the back button.
            CancelButton = backButton;

            // The first category is loaded on Shown rather than in the constructor, so ResizeCards
            // sees the real client width and not the width before layout.
            Shown += delegate
            {
                ShowCategory(CosmeticCatalog.Players, true);
                ResizeResponsiveLayout();
            };
            Resize += delegate { ResizeResponsiveLayout(); };
        }

        /// <summary>
        /// Takes 82% of the primary working area's width and 86% of its height, clamped to
        /// 1120–2300 by 720–1420, then capped at the working area. On a 1920×1040 area this gives
        /// 1574×894; on 1280×720, 1049 is raised to 1120 and 619 to 720, and both fit.
        /// </summary>
        private static Size InitialWindowSize()
        {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            int width = Math.Min(2300, Math.Max(1120, (int)(work.Width * 0.82)));
            int height = Math.Min(1420, Math.Max(720, (int)(work.Height * 0.86)));
            return new Size(Math.Min(width, work.Width), Math.Min(height, work.Height));
        }

        private Control BuildHeader()
        {
            WorkshopHeroPanel header = new WorkshopHeroPanel
            {
                Dock = DockStyle.Top,
                Height = 154,
                Padding = new Padding(24, 16, 24, 14)
            };

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The fixed 370-pixel right column holds the two action buttons (176 + 158 wide plus
            // two 8-pixel left margins), so only the text column shrinks when the window narrows.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 370F));

            TableLayoutPanel text = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            // A fixed row for the small eyebrow line, then the title and subtitle share the
            // remaining height 58 to 42.
            text.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));

            Label eyebrow = new Label
            {
                Text = "BOOSTPLUS CUSTOM LAB  ·  " + CosmeticCatalog.VisibleProfileCount +
                    " ПРОФИЛЕЙ  ·  " + CosmeticCatalog.VerifiedFilePackCount + " VERIFIED FILES",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(98, 232, 160),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            headerTitle = new Label
            {
                Text = "Мастерская BoostPlus",
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };
            headerSubtitle = new Label
            {
                Text = config.BuildName +
                    " · проверенные FILES-паки и отдельно обозначенные SETTINGS-профили с безопасным откатом.",
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = Color.FromArgb(203, 214, 224),
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };

            restoreButton = MakeActionButton("Вернуть оригиналы", Color.FromArgb(42, 50, 60));
            restoreButton.Width = 176;
            // RestoreAll checks operationInProgress itself, so repeated clicks during a running
            // restore do nothing.
            restoreButton.Click += async delegate { await RestoreAll(restoreButton); };
            backButton = MakeActionButton("Назад в лаунчер", Color.FromArgb(32, 40, 49));
            backButton.Width = 158;
            // DialogResult Cancel lets the button serve as the form's CancelButton; the explicit
            // Close is what ends the window, and OnFormClosing still vetoes it while an operation
            // runs.
            backButton.DialogResult = DialogResult.Cancel;
            backButton.Click += delegate { Close(); };

            // Right-to-left flow puts the first added control, restoreButton, at the right edge
            // with backButton to its left; the 34-pixel top padding lowers both buttons within the
            // header.
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 34, 0, 0),
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            restoreButton.Margin = new Padding(8, 0, 0, 0);
            backButton.Margin = new Padding(8, 0, 0, 0);
            actions.Controls.Add(restoreButton);
            actions.Controls.Add(backButton);

            text.Controls.Add(eyebrow, 0, 0);
            text.Controls.Add(headerTitle, 0, 1);
            text.Controls.Add(headerSubtitle, 0, 2);
            root.Controls.Add(text, 0, 0);
            root.Controls.Add(actions, 1, 0);
            header.Controls.Add(root);
            return header;
        }

        private Control BuildCategories()
        {
            categoryBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 60,
                Padding = new Padding(20, 10, 20, 10),
                WrapContents = false,
                BackColor = Color.FromArgb(15, 20, 26)
            };

            // One button per catalog category; Tag carries the category id, so the shared handler
            // reads it from the sender instead of capturing the loop variable.
            foreach (string category in CosmeticCatalog.Categories)
            {
                Button button = MakeActionButton(CosmeticCatalog.CategoryName(category), Color.FromArgb(32, 40, 49));
                button.Tag = category;
                button.Width = 145;
                button.Margin = new Padding(0, 0, 8, 0);
                button.Click += delegate (object sender, EventArgs args)
                {
                    ShowCategory((string)((Button)sender).Tag, true);
                };
                categoryButtons[category] = button;
                categoryBar.Controls.Add(button);
            }
            // Button widths are recalculated whenever the bar changes size, not only on window
            // resize.
            categoryBar.Resize += delegate { ResizeCategoryButtons(); };
            return categoryBar;
        }

        /// <summary>
        /// Highlights the chosen category button, replaces all cards with fresh ones for that
        /// category, marks the saved profile as selected, and optionally reports the active profile
        /// in the footer.
        /// </summary>
        private void ShowCategory(string category, bool updateStatus = true)
        {
            selectedCategory = category;
            foreach (KeyValuePair<string, Button> pair in categoryButtons)
            {
                pair.Value.BackColor = pair.Key == category
                    ? Color.FromArgb(44, 116, 177)
                    : Color.FromArgb(32, 40, 49);
            }

            cards.SuspendLayout();
            Control[] previous = cards.Controls.Cast<Control>().ToArray();
            cards.Controls.Clear();
            // Clearing the collection only detaches the old cards, so they are disposed here to
            // release their handles and resources.
            foreach (Control control in previous) control.Dispose();
            string selected = manager.SelectedProfile(category);
            foreach (CosmeticProfile profile in CosmeticCatalog.GetProfiles(category))
            {
                CosmeticCard card = new CosmeticCard(config.RootPath, profile, profile.Id == selected);
                card.ApplyRequested += async delegate (CosmeticProfile requested)
                {
                    await ApplyProfile(requested);
                };
                cards.Controls.Add(card);
            }
            cards.ResumeLayout();
            ResizeCards();
            // New cards start enabled; when this runs inside ApplyProfile or RestoreAll the
            // operation is still marked busy, so they are disabled until SetOperationState(false)
            // runs in the finally block.
            if (operationInProgress)
            {
                foreach (Control control in cards.Controls) control.Enabled = false;
            }
            if (updateStatus)
            {
                status.ForeColor = Color.FromArgb(155, 169, 182);
                // If the saved id matches no catalog profile, Find yields null and the category's
                // default profile is named instead.
                status.Text = CosmeticCatalog.CategoryName(category) + " · активен профиль «" +
                    (CosmeticCatalog.Find(selected) ?? CosmeticCatalog.DefaultProfile(category)).Name + "».";
            }
        }

        /// <summary>
        /// Import profiles need a folder picked first; cancelling the dialog returns before the
        /// busy state is set, so nothing changes. The manager call runs on a pool thread, and the
        /// await resumes on the UI thread, which is why ShowCategory and the status label can be
        /// updated afterwards.
        /// </summary>
        private async Task ApplyProfile(CosmeticProfile profile)
        {
            if (operationInProgress) return;
            string importFolder = null;
            if (profile.IsImport)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Выберите распакованный мод-пак: папку cstrike либо папку с models, sound, sprites или gfx.";
                    dialog.ShowNewFolderButton = false;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    importFolder = dialog.SelectedPath;
                }
            }
            SetOperationState(true);
            status.Text = "Применение профиля «" + profile.Name + "»...";
            try
            {
                if (profile.IsImport)
                    await Task.Run(delegate { manager.ApplyImported(profile, importFolder); });
                else
                    await Task.Run(delegate { manager.Apply(profile); });
                // Passing false keeps ShowCategory from overwriting the success message set on the
                // next lines.
                ShowCategory(profile.Category, false);
                status.ForeColor = Color.FromArgb(91, 214, 139);
                status.Text = "Готово: «" + profile.Name + "». Профиль включится при следующем запуске CS.";
            }
            catch (Exception ex)
            {
                status.ForeColor = Color.FromArgb(255, 126, 133);
                status.Text = "Не удалось применить профиль.";
                // The failure text is set before the modal box opens, and the finally block
                // unlocks the controls only after the box is dismissed.
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetOperationState(false);
            }
        }

        private async Task RestoreAll(Button button)
        {
            if (operationInProgress) return;
            SetOperationState(true);
            try
            {
                // Rolls back every category at once; afterwards only the visible category is
                // rebuilt so its cards show the restored selection.
                await Task.Run(delegate { manager.RestoreAll(); });
                ShowCategory(selectedCategory, false);
                status.ForeColor = Color.FromArgb(91, 214, 139);
                status.Text = "Все модели и настройки возвращены к исходному состоянию.";
            }
            catch (Exception ex)
            {
                status.ForeColor = Color.FromArgb(255, 126, 133);
                status.Text = "Откат не завершён.";
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetOperationState(false);
            }
        }

        /// <summary>
        /// The null checks cover calls made before BuildHeader or BuildCategories have assigned
        /// these fields.
        /// </summary>
        private void SetOperationState(bool busy)
        {
            operationInProgress = busy;
            foreach (Control control in cards.Controls) control.Enabled = !busy;
            if (categoryBar != null) categoryBar.Enabled = !busy;
            if (restoreButton != null) restoreButton.Enabled = !busy;
            if (backButton != null) backButton.Enabled = !busy;
            UseWaitCursor = busy;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Covers closing from the title bar or Alt+F4, because the back button is already
            // disabled while busy; the footer explains why the window stayed open.
            if (operationInProgress)
            {
                e.Cancel = true;
                status.ForeColor = Color.FromArgb(225, 183, 93);
                status.Text = "Дождитесь завершения операции мастерской.";
                return;
            }
            base.OnFormClosing(e);
        }

        private void ResizeResponsiveLayout()
        {
            ResizeCategoryButtons();
            ResizeCards();
        }

        private void ResizeCategoryButtons()
        {
            if (categoryBar == null || categoryButtons.Count == 0) return;
            // The width left after padding and the 8-pixel gaps between buttons is split evenly.
            // With a 1200-pixel bar, 40 pixels of padding and four buttons: 1200 − 40 − 24 = 1136,
            // so each button is 284 wide. Floors of 400 for the total and 120 per button apply on
            // narrow bars.
            int available = Math.Max(400, categoryBar.ClientSize.Width - categoryBar.Padding.Horizontal -
                (categoryButtons.Count - 1) * 8);
            int width = Math.Max(120, available / categoryButtons.Count);
            foreach (Button button in categoryButtons.Values) button.Width = width;
        }

        private void ResizeCards()
        {
            // Below 300 pixels the panel has not been laid out yet, so widths are left alone.
            if (cards == null || cards.ClientSize.Width < 300) return;
            int available = Math.Max(420, cards.ClientSize.Width - cards.Padding.Horizontal -
                SystemInformation.VerticalScrollBarWidth - 12);
            // Example: at a 1600-pixel client width, padding 26 and a 17-pixel scroll bar,
            // available = 1600 − 26 − 17 − 12 = 1545, which gives two columns of (1545 − 14) / 2 =
            // 765 pixels; 1650 or more gives three, under 980 gives one.
            int columns = available >= 1650 ? 3 : (available >= 980 ? 2 : 1);
            int cardWidth = Math.Max(420, (available - (columns - 1) * 14) / columns);
            foreach (CosmeticCard card in cards.Controls.OfType<CosmeticCard>()) card.SetResponsiveWidth(cardWidth);
        }

        /// <summary>
        /// Loads the Players cards, then resizes the window through five sizes from the minimum up
        /// to 3840×2160 and throws InvalidOperationException naming the first area that breaks:
        /// header buttons past the client edge, title or subtitle under 260 wide or clipped,
        /// category buttons under 120, or cards under 420 or past the card area by more than 2
        /// pixels.
        /// </summary>
        internal void RunLayoutSelfTest()
        {
            ShowCategory(CosmeticCatalog.Players, true);
            Size[] sizes =
            {
                new Size(980, 620), new Size(1120, 700), new Size(1280, 720), new Size(2560, 1440),
                new Size(3840, 2160)
            };
            foreach (Size size in sizes)
            {
                Size = size;
                PerformLayout();
                ResizeResponsiveLayout();
                if (backButton == null || backButton.Right > ClientSize.Width || restoreButton.Right > ClientSize.Width)
                    throw new InvalidOperationException("Workshop header does not fit " + size.Width + "x" + size.Height + ".");
                if (headerTitle == null || headerSubtitle == null ||
                    headerTitle.Width < 260 || headerSubtitle.Width < 260 ||
                    headerTitle.Bottom > headerTitle.Parent.ClientSize.Height ||
                    headerSubtitle.Bottom > headerSubtitle.Parent.ClientSize.Height)
                    throw new InvalidOperationException("Workshop header text does not fit " + size.Width + "x" + size.Height + ".");
                if (categoryButtons.Values.Any(delegate (Button button) { return button.Width < 120; }))
                    throw new InvalidOperationException("Workshop category navigation is too narrow.");
                if (cards.Controls.OfType<CosmeticCard>().Any(delegate (CosmeticCard card)
                {
                    return card.Width < 420 || card.Right > cards.DisplayRectangle.Right + 2;
                })) throw new InvalidOperationException("Workshop cards do not fit " + size.Width + "x" + size.Height + ".");
            }
        }

        /// <summary>
        /// Shared style for header and category buttons: flat, borderless, 38 pixels high, with the
        /// given background; callers set the width and margin.
        /// </summary>
        private static Button MakeActionButton(string text, Color background)
        {
            Button button = new Button
            {
                Text = text,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = background,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }
    }
}
