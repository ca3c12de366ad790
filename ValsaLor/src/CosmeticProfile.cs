/*
 * Plain data holders for a cosmetic option: a key/value pair type and a profile carrying display
 * text, accent colour, type flags, relative source/target/preview/manifest paths, licensing text
 * and a list of settings. Neither type has behaviour beyond storing values.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.Collections.Generic;
using System.ComponentModel;
using DorviRaUpdate;
using System.Drawing;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValsaLor
{
    internal sealed class CosmeticSetting
    {
        public string Key;
        public string Value;

        public CosmeticSetting(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// Apart from Id, Category, Name, Description and Badge, every string starts empty and every
    /// list starts empty rather than null, and IsVisible defaults to true.
    /// </summary>
    internal sealed class CosmeticProfile
    {
        public string Id;
        public string Category;
        public string Name;
        public string Description;
        public string Badge;
        public Color Accent;
        public bool IsClassic;
        public bool IsImport;
        public bool IsVerifiedFilePack;
        public bool IsVisible = true;
        public string SourceRelative = string.Empty;
        public string TargetRelative = string.Empty;
        public string PreviewRelative = string.Empty;
        public List<string> PreviewRelatives = new List<string>();
        public string SourceUrl = string.Empty;
        public string ManifestRelative = string.Empty;
        public string ManifestPackId = string.Empty;
        public string Author = string.Empty;
        public string LicenseSummary = string.Empty;
        public string Redistribution = string.Empty;
        public List<CosmeticSetting> Settings = new List<CosmeticSetting>();
    }
}
