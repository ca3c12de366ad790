/*
 * A card panel that shows one CosmeticProfile. The constructor creates the child controls, and
 * LayoutContent places them at absolute positions; it runs again whenever SetResponsiveWidth
 * changes the width. The optional cover is loaded from the build folder, and the card disposes it.
 * The card applies nothing itself: its button only raises ApplyRequested with the profile.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ValsaLor
{
    /// <summary>
    /// One workshop profile: accent strip, cover (when the build holds it), name, badge,
    /// description, the active mark, the verified pack's author and licence, and one action button.
    /// </summary>
    internal sealed class CosmeticCard : Panel
    {
        /// <summary>
        /// Sets both the cover width and the shift of the text column to its right.
        /// </summary>
        private const int CoverWidth = 168;
        private readonly CosmeticProfile profile;
        private readonly PictureBox cover;
        private readonly Label name;
        private readonly Label badge;
        private readonly Label description;
        private readonly Label evidence;
        private readonly Button action;

        public event Action<CosmeticProfile> ApplyRequested;

        public CosmeticCard(string rootPath, CosmeticProfile profile, bool selected)
        {
            this.profile = profile;
            Size = new Size(420, 196);
            Margin = new Padding(0, 0, 12, 14);
            BackColor = selected ? Color.FromArgb(24, 36, 46) : Color.FromArgb(20, 25, 31);
            ForeColor = Color.FromArgb(240, 244, 247);

            Controls.Add(new Panel { Dock = DockStyle.Left, Width = 5, BackColor = profile.Accent });
            // The cover control is created only when an image loads; otherwise cover stays null
            // and the text starts at x = 20.
            Image image = LoadCover(rootPath, profile.PreviewRelative);
            if (image != null)
            {
                cover = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(12, 16, 21) };
                Controls.Add(cover);
            }
            name = new Label { Text = profile.Name, Font = new Font("Segoe UI", 12F, FontStyle.Bold), AutoEllipsis = true };
            badge = new Label { Text = profile.Badge, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = profile.Accent, AutoEllipsis = true };
            description = new Label { Text = profile.Description, ForeColor = Color.FromArgb(190, 202, 212), AutoEllipsis = true };
            // Only verified file packs show author and licence text; for other profiles this label
            // is empty and LayoutContent gives it zero height.
            evidence = new Label
            {
                Text = profile.IsVerifiedFilePack ? "Авторы: " + profile.Author + "\r\nЛицензия: " + profile.LicenseSummary + ". " + profile.Redistribution + "." : string.Empty,
                Font = new Font("Segoe UI", 7.5F),
                ForeColor = Color.FromArgb(140, 155, 168),
                AutoEllipsis = true
            };
            // The caption follows this order: the active mark when selected, the folder prompt for
            // an import, otherwise apply.
            action = new Button
            {
                Text = selected ? "✓ Активен" : profile.IsImport ? "Выбрать папку…" : "Применить",
                FlatStyle = FlatStyle.Flat,
                BackColor = selected ? Color.FromArgb(31, 128, 104) : Color.FromArgb(44, 116, 177),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Height = 32,
                Width = 150
            };
            action.FlatAppearance.BorderSize = 0;
            // An import can be repeated with another folder; any other active profile has nothing
            // left to apply.
            action.Enabled = !selected || profile.IsImport;
            action.Click += delegate
            {
                // Copying the event to a local before the null check means a handler removed
                // between the check and the call cannot cause a null call.
                Action<CosmeticProfile> handler = ApplyRequested;
                if (handler != null) handler(this.profile);
            };
            Controls.Add(name);
            Controls.Add(badge);
            Controls.Add(description);
            Controls.Add(evidence);
            Controls.Add(action);
            // PictureBox does not dispose its Image, so the bitmap this card created is released
            // here.
            Disposed += delegate { if (cover != null && cover.Image != null) cover.Image.Dispose(); };
            LayoutContent();
        }

        public void SetResponsiveWidth(int width)
        {
            Width = width;
            LayoutContent();
        }

        private void LayoutContent()
        {
            int left = 20;
            if (cover != null)
            {
                // The cover fills the height less 14 at the top and bottom: on a 196-high card it
                // is 168 by 168, and the text then starts at 17 + 168 + 16 = 201.
                cover.Bounds = new Rectangle(17, 14, CoverWidth, Height - 28);
                left = 17 + CoverWidth + 16;
            }
            // The text width never drops below 120. For a 420-wide card it is 420 − 201 − 16 = 203
            // with a cover, or 420 − 20 − 16 = 384 without one.
            int width = Math.Max(120, Width - left - 16);
            badge.Bounds = new Rectangle(left, 12, width, 18);
            name.Bounds = new Rectangle(left, 30, width, 26);
            // For verified packs the description spans y 58 to 112, leaving 114 to 144 for the
            // licence text; otherwise it takes 84 pixels, and the licence label gets none.
            description.Bounds = new Rectangle(left, 58, width, profile.IsVerifiedFilePack ? 54 : 84);
            evidence.Bounds = new Rectangle(left, 114, width, profile.IsVerifiedFilePack ? 30 : 0);
            // The button is pinned 14 pixels above the bottom edge: 196 − 32 − 14 = 150.
            action.Location = new Point(left, Height - action.Height - 14);
        }

        /// <summary>
        /// A missing or unreadable cover leaves the card without a picture.
        /// </summary>
        private static Image LoadCover(string rootPath, string previewRelative)
        {
            // A blank root or preview path means no cover; any read or decode error below also
            // gives null.
            if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(previewRelative)) return null;
            try
            {
                string path = Path.Combine(rootPath, previewRelative);
                return File.Exists(path) ? ImageLoader.LoadUnlocked(path) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
