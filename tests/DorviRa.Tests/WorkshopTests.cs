/*
 * Checks the packs copied into the launcher output with CosmeticCatalog and
 * WorkshopManifestLoader. Each negative case edits a copy of the manifest in a temp folder, so the
 * files in the launcher output are never changed.
 */
using System.IO;
using ValsaLor;
using Xunit;

namespace DorviRa.Tests
{
    /// <summary>
    /// The verified CSS HD packs that ship with the launcher, and the manifest rules behind them.
    /// </summary>
    public class WorkshopTests
    {
        /// <summary>
        /// Relative to the root, this is the same manifest file that CopyOfPacks returns as a full
        /// path.
        /// </summary>
        private const string ManifestRelative = @"BoostPlusPacks\players\css-hd\BoostPlusWorkshopPacks.json";

        private static string CopyOfPacks(out string manifest)
        {
            string root = TestSupport.TempDirectory("packs");
            TestSupport.CopyDirectory(Path.Combine(TestSupport.LauncherOutput, "BoostPlusPacks"), Path.Combine(root, "BoostPlusPacks"));
            manifest = Path.Combine(root, "BoostPlusPacks", "players", "css-hd", "BoostPlusWorkshopPacks.json");
            return root;
        }

        [Fact]
        public void ShippedPacksMatchTheCardsCharacterForCharacter()
        {
            // The untouched output must validate first, so the later throw can come only from the
            // edit.
            CosmeticCatalog.ValidateAssets(TestSupport.LauncherOutput);

            string manifest;
            string root = CopyOfPacks(out manifest);
            string text = File.ReadAllText(manifest);
            // The replacement changes a single punctuation mark in one text value, so a
            // one-character difference must be rejected.
            File.WriteAllText(manifest, text.Replace("остальные модели клиента не заменяются.\"", "остальные модели клиента не заменяются!\""));
            Assert.Throws<InvalidDataException>(() => CosmeticCatalog.ValidateAssets(root));
        }

        [Fact]
        public void LoaderRefusesEscapingSourcesAndBadHashes()
        {
            string manifest;
            string root = CopyOfPacks(out manifest);
            string text = File.ReadAllText(manifest);
            // The shipped manifest is expected to list exactly 13 packs.
            Assert.Equal(13, WorkshopManifestLoader.Load(root, ManifestRelative).Packs.Count);

            // This source path is rewritten with ../ segments that point outside the pack folder.
            File.WriteAllText(manifest, text.Replace("\"payload/cstrike/gfx/vgui/arctic.tga\"", "\"../../../cstrike/gfx/vgui/arctic.tga\""));
            Assert.Throws<InvalidDataException>(() => WorkshopManifestLoader.Load(root, ManifestRelative));

            string hash = WorkshopManifestLoader.ComputeSha256(Path.Combine(root, "BoostPlusPacks", "players", "css-hd", "payload", "cstrike", "gfx", "vgui", "arctic.tga"));
            // The replacement starts again from the unedited text, so only the hash is wrong; 63
            // characters plus "z" keep the length at 64, but "z" is not a hex digit.
            File.WriteAllText(manifest, text.Replace(hash, hash.Substring(0, 63) + "z"));
            Assert.Throws<InvalidDataException>(() => WorkshopManifestLoader.Load(root, ManifestRelative));
        }
    }
}
