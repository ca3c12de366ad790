/*
 * Builds a fixed in-memory catalog of cosmetic profiles in six categories and answers lookups over
 * it. Each profile is either a preset of console settings or a file pack, which may be local,
 * importable or backed by a verified manifest. The list is built once when the type initializes,
 * and no method here changes the list or its profiles afterwards. The public queries read that
 * list, and most of them filter to visible profiles. Validate checks the catalog's internal rules
 * without touching disk. ValidateAssets checks it against a game root, comparing verified packs
 * with their manifest and other packs with files on disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace ValsaLor
{
    /// <summary>
    /// Static class, so the catalog is shared process-wide and is built on first access to any
    /// member that needs the static initializers.
    /// </summary>
    internal static class CosmeticCatalog
    {
        /// <summary>
        /// Category keys are compared with == (ordinal, case-sensitive) everywhere in this class,
        /// so callers must pass these exact lowercase strings.
        /// </summary>
        public const string Players = "players";
        public const string Weapons = "weapons";
        public const string Audio = "audio";
        public const string Graphics = "graphics";
        public const string Interface = "interface";
        public const string Effects = "effects";

        /// <summary>
        /// Relative to the game root passed to ValidateAssets; Validate rejects it if it ever
        /// becomes rooted or contains a ".." segment.
        /// </summary>
        private const string CssManifestRelative = @"BoostPlusPacks\players\css-hd\BoostPlusWorkshopPacks.json";
        private const string CssSourceUrl = "https://www.moddb.com/mods/flatlinea/addons/css-player-models-for-cs-16-cz";
        private const string CssAuthors = "Valve, Modder One; анимации: Valve, AI, Modder One";
        private const string CssLicenseSummary = "Бесплатное распространение с сохранением credits и readme";
        private const string CssRedistribution = "Разрешено распространять только без изменений";
        /// <summary>
        /// The gallery pool for every manifest-backed profile: ManifestProfile picks entries by
        /// zero-based index, so valid indexes are 0 through 14, and reordering this array changes
        /// every gallery built from it.
        /// </summary>
        private static readonly string[] CssPreviewRelatives = new string[] {
            @"BoostPlusPacks\players\css-hd\preview.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192736_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192746_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192758_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192812_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192820_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192827_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192847_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192906_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192919_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192937_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621192945_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621193133_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621193155_1.jpg",
            @"BoostPlusPacks\players\css-hd\license\previews\20210621193216_1.jpg"
        };
        /// <summary>
        /// Fixes the order in which Categories is enumerated; Validate also walks this array to
        /// demand one default profile per category.
        /// </summary>
        private static readonly string[] CategoryOrder = new string[] { Players, Weapons, Audio, Graphics, Interface, Effects };
        /// <summary>
        /// Static field initializers run in textual order, so this must stay below
        /// CssPreviewRelatives and CategoryOrder: BuildProfiles indexes CssPreviewRelatives, and
        /// moving this line above it would make that array null during the build and fail type
        /// initialization.
        /// </summary>
        private static readonly List<CosmeticProfile> Profiles = BuildProfiles();

        /// <summary>
        /// Returns the backing array typed as IEnumerable, so callers see categories in
        /// CategoryOrder order.
        /// </summary>
        public static IEnumerable<string> Categories { get { return CategoryOrder; } }

        /// <summary>
        /// Maps a category key to its Russian display name; any other value, including null, is
        /// returned unchanged rather than rejected.
        /// </summary>
        public static string CategoryName(string category)
        {
            if (category == Players) return "Игроки";
            if (category == Weapons) return "Оружие";
            if (category == Audio) return "Звук";
            if (category == Graphics) return "Графика";
            if (category == Interface) return "Интерфейс";
            if (category == Effects) return "Эффекты";
            return category;
        }

        /// <summary>
        /// Builds a new list on each call, keeping catalog insertion order and dropping hidden
        /// profiles; an unknown category yields an empty list, not an error.
        /// </summary>
        public static List<CosmeticProfile> GetProfiles(string category)
        {
            return Profiles.Where(profile => profile.Category == category && profile.IsVisible).ToList();
        }

        /// <summary>
        /// Recounted on every access by scanning the whole list.
        /// </summary>
        public static int VisibleProfileCount { get { return Profiles.Count(profile => profile.IsVisible); } }

        /// <summary>
        /// Counts only profiles that are both visible and verified; Validate requires at least 12.
        /// </summary>
        public static int VerifiedFilePackCount
        {
            get { return Profiles.Count(profile => profile.IsVisible && profile.IsVerifiedFilePack); }
        }

        /// <summary>
        /// Unlike GetProfiles, this does not filter on visibility, so hidden profiles such as the
        /// legacy HD one are still found. The match ignores case, and a miss returns null. Example:
        /// "WEAPONS-REDARMY" is first normalized to "weapons-classic" and then matches that
        /// profile.
        /// </summary>
        public static CosmeticProfile Find(string profileId)
        {
            string normalized = NormalizeProfileId(profileId);
            return Profiles.FirstOrDefault(item => item.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only one alias is rewritten, matched case-insensitively; every other value, including
        /// null, is returned exactly as given.
        /// </summary>
        public static string NormalizeProfileId(string profileId)
        {
            if (string.Equals(profileId, "weapons-redarmy", StringComparison.OrdinalIgnoreCase))
                return "weapons-classic";
            return profileId;
        }

        /// <summary>
        /// Uses First, so a category with no classic profile throws InvalidOperationException.
        /// Visibility is not checked here; Validate is what guarantees exactly one visible classic
        /// per category.
        /// </summary>
        public static CosmeticProfile DefaultProfile(string category)
        {
            return Profiles.First(profile => profile.Category == category && profile.IsClassic);
        }

        /// <summary>
        /// Profiles are added in display order, since GetProfiles keeps this order. Each category
        /// starts with its single classic profile, marked by the true isClassic argument of
        /// Profile.
        /// </summary>
        private static List<CosmeticProfile> BuildProfiles()
        {
            List<CosmeticProfile> profiles = new List<CosmeticProfile>();
            // Settings arguments are key/value pairs read two at a time, so this yields
            // cl_himodels=0 and cl_minmodels=0.
            profiles.Add(Profile("players-classic", Players, "Классические бойцы", "Оригинальные модели выбранной сборки. Меняет только параметры моделей и сохраняет максимальную совместимость.", "SETTINGS · ORIGINAL", Color.FromArgb(76, 163, 224), true, Settings("cl_himodels", "0", "cl_minmodels", "0")));
            // Hidden keeps this profile out of GetProfiles and the visible counts but still
            // resolvable through Find. Its non-empty source folder makes it a file profile, so
            // Validate requires the "FILES ·" badge it carries. ValidateAssets skips it because it
            // is not visible.
            profiles.Add(Hidden(FileProfile("players-cz-hd", Players, "HD Operatives", "Скрытый legacy-профиль для совместимости с уже сохранённым состоянием старых установок.", "FILES · LEGACY LOCAL", Color.FromArgb(52, 191, 119), "cstrike_hd", "cstrike", string.Empty, string.Empty, Settings("cl_himodels", "0", "cl_minmodels", "0"))));
            // The manifest-backed player packs are inserted at this point, so they list between
            // the hidden legacy profile and the performance preset.
            AddCssHdProfiles(profiles);
            profiles.Add(Profile("players-performance", Players, "Единые модели", "Только настройка cl_minmodels: уменьшает разнообразие моделей для более стабильного FPS, файлы не заменяет.", "SETTINGS · PERFORMANCE", Color.FromArgb(86, 151, 193), false, Settings("cl_himodels", "0", "cl_minmodels", "1")));
            // Import profiles get the fixed "FILES · LOCAL IMPORT" badge from ImportProfile, which
            // satisfies Validate's FILES badge rule.
            profiles.Add(ImportProfile("players-import", Players, "Свой пак игроков", "Выберите распакованную папку cstrike или models/player. Лаунчер проверит типы файлов и установит пакет с откатом.", Color.FromArgb(164, 105, 205), "https://gamebanana.com/games/4254", Settings("cl_himodels", "0")));

            // weapons-classic is the target of the "weapons-redarmy" alias in NormalizeProfileId,
            // so renaming this ID breaks that mapping.
            profiles.Add(Profile("weapons-classic", Weapons, "Оригинальный арсенал", "Текущие файлы оружия выбранной сборки и стандартное покачивание. Меняет только параметры обзора.", "SETTINGS · DEFAULT", Color.FromArgb(217, 94, 89), true, Settings("r_drawviewmodel", "1", "cl_bob", "0.01", "cl_bobcycle", "0.8", "cl_bobup", "0.5")));
            profiles.Add(Profile("weapons-focus", Weapons, "Focus View", "Оружие остаётся видимым, но покачивание снижено. Это пресет параметров без замены моделей.", "SETTINGS · PRECISION", Color.FromArgb(114, 107, 224), false, Settings("r_drawviewmodel", "1", "cl_bob", "0.004", "cl_bobcycle", "0.8", "cl_bobup", "0.35")));
            profiles.Add(Profile("weapons-hidden", Weapons, "Clean Screen", "Скрывает viewmodel оружия одной настройкой и освобождает максимум пространства на экране.", "SETTINGS · MINIMAL", Color.FromArgb(85, 179, 188), false, Settings("r_drawviewmodel", "0", "cl_bob", "0.004", "cl_bobcycle", "0.8", "cl_bobup", "0.35")));
            profiles.Add(Profile("weapons-motion", Weapons, "Classic Motion", "Выраженное классическое покачивание оружия. Файлы моделей и анимаций не заменяются.", "SETTINGS · CLASSIC", Color.FromArgb(205, 132, 73), false, Settings("r_drawviewmodel", "1", "cl_bob", "0.02", "cl_bobcycle", "0.8", "cl_bobup", "0.5")));
            profiles.Add(Profile("weapons-steady", Weapons, "Steady View", "Почти неподвижное оружие для спокойного обзора; применяется только набор cvar.", "SETTINGS · STEADY", Color.FromArgb(74, 165, 132), false, Settings("r_drawviewmodel", "1", "cl_bob", "0", "cl_bobcycle", "0.8", "cl_bobup", "0")));
            profiles.Add(ImportProfile("weapons-import", Weapons, "Свой пак оружия", "Импортирует модели v_/p_/w_ и связанные звуки оружия из распакованного GoldSrc-пака.", Color.FromArgb(223, 116, 71), "https://gamebanana.com/games/4254", Settings("r_drawviewmodel", "1", "cl_bob", "0.01", "cl_bobcycle", "0.8", "cl_bobup", "0.5")));

            profiles.Add(Profile("audio-balanced", Audio, "Сбалансированный звук", "Пресет громкости: чёткие игровые события и спокойная музыка без замены WAV-файлов.", "SETTINGS · BALANCED", Color.FromArgb(73, 169, 202), true, Settings("hisound", "1", "volume", "0.80", "MP3Volume", "0.18", "s_eax", "0", "s_a3d", "0")));
            profiles.Add(Profile("audio-studio", Audio, "Studio Clarity", "Пресет параметров: выраженные шаги и оружие, приглушённая музыка и отключённая реверберация.", "SETTINGS · CLARITY", Color.FromArgb(229, 125, 76), false, Settings("hisound", "1", "volume", "0.92", "MP3Volume", "0.08", "s_eax", "0", "s_a3d", "0", "room_off", "1", "suitvolume", "0.22")));
            profiles.Add(Profile("audio-night", Audio, "Ночной режим", "Только настройки громкости: снижает резкие звуки для комфортной игры вечером.", "SETTINGS · SOFT", Color.FromArgb(151, 104, 194), false, Settings("hisound", "1", "volume", "0.55", "MP3Volume", "0.04", "s_eax", "0", "s_a3d", "0", "suitvolume", "0.10")));
            profiles.Add(Profile("audio-music-off", Audio, "Без музыки", "Отключает MP3-музыку, сохраняя игровые звуки. Файлы клиента не меняются.", "SETTINGS · MUSIC OFF", Color.FromArgb(88, 150, 190), false, Settings("hisound", "1", "volume", "0.80", "MP3Volume", "0", "s_eax", "0", "s_a3d", "0")));
            profiles.Add(Profile("audio-events", Audio, "Яркие события", "Повышает игровую громкость и снижает музыку только через cvar-параметры.", "SETTINGS · EVENTS", Color.FromArgb(225, 158, 65), false, Settings("hisound", "1", "volume", "1.0", "MP3Volume", "0.06", "s_eax", "0", "s_a3d", "0", "suitvolume", "0.28")));
            profiles.Add(ImportProfile("audio-import", Audio, "Свой звуковой пак", "Устанавливает WAV-файлы только внутрь cstrike/sound. Оригинальные звуки сохраняются автоматически.", Color.FromArgb(214, 87, 111), "https://gamebanana.com/games/4254", Settings("hisound", "1", "volume", "0.80", "MP3Volume", "0.18", "s_eax", "0", "s_a3d", "0")));

            // Some values carry embedded double quotes, such as the texture mode; Validate allows
            // this because it rejects only CR, LF and ';' in values.
            profiles.Add(Profile("graphics-balanced", Graphics, "Сбалансированная графика", "Чёткая картинка и высокий FPS. Это профиль рендера, игровые ресурсы не заменяются.", "SETTINGS · RECOMMENDED", Color.FromArgb(52, 191, 119), true, Settings("gl_texturemode", "\"GL_LINEAR_MIPMAP_NEAREST\"", "gl_vsync", "0", "fps_max", "144", "gamma", "2.5", "brightness", "1.1", "r_detailtextures", "0")));
            profiles.Add(Profile("graphics-hd", Graphics, "HD Maximum", "Трилинейная фильтрация и detail textures для современной видеокарты. Только настройки рендера.", "SETTINGS · MAX QUALITY", Color.FromArgb(52, 164, 224), false, Settings("gl_texturemode", "\"GL_LINEAR_MIPMAP_LINEAR\"", "gl_vsync", "1", "fps_max", "144", "gamma", "2.4", "brightness", "1.05", "r_detailtextures", "1")));
            profiles.Add(Profile("graphics-competitive", Graphics, "Competitive", "Высокая частота кадров и отключённые detail textures. Эффекты настраиваются в отдельной категории.", "SETTINGS · HIGH FPS", Color.FromArgb(224, 174, 63), false, Settings("gl_texturemode", "\"GL_LINEAR_MIPMAP_NEAREST\"", "gl_vsync", "0", "fps_max", "200", "gamma", "2.7", "brightness", "1.2", "r_detailtextures", "0")));
            profiles.Add(Profile("graphics-pixel", Graphics, "Pixel Classic", "Резкая пиксельная фильтрация в духе раннего GoldSrc. Только настройки рендера.", "SETTINGS · RETRO", Color.FromArgb(193, 105, 84), false, Settings("gl_texturemode", "\"GL_NEAREST\"", "gl_vsync", "0", "fps_max", "101", "gamma", "2.5", "brightness", "1.0", "r_detailtextures", "0")));
            profiles.Add(Profile("graphics-smooth", Graphics, "Smooth Motion", "Плавная фильтрация без VSync и нейтральная гамма. Файлы текстур не меняются.", "SETTINGS · SMOOTH", Color.FromArgb(83, 171, 184), false, Settings("gl_texturemode", "\"GL_LINEAR_MIPMAP_LINEAR\"", "gl_vsync", "0", "fps_max", "144", "gamma", "2.4", "brightness", "1.05", "r_detailtextures", "1")));
            profiles.Add(ImportProfile("graphics-import", Graphics, "Свой визуальный пак", "Импортирует только безопасные ресурсы gfx, sprites и resource без библиотек и исполняемых файлов.", Color.FromArgb(74, 176, 210), "https://gamebanana.com/games/4254", Settings("gl_texturemode", "\"GL_LINEAR_MIPMAP_LINEAR\"", "gl_vsync", "0", "fps_max", "144", "gamma", "2.5", "brightness", "1.1", "r_detailtextures", "1")));

            profiles.Add(Profile("interface-classic", Interface, "Классический HUD", "Стандартное переключение оружия, динамический прицел и прозрачный радар. Только настройки интерфейса.", "SETTINGS · DEFAULT", Color.FromArgb(76, 163, 224), true, Settings("hud_fastswitch", "0", "cl_dynamiccrosshair", "1", "cl_crosshair_size", "\"auto\"", "cl_crosshair_translucent", "1", "cl_radartype", "0", "hud_centerid", "0")));
            profiles.Add(Profile("interface-compact", Interface, "Compact Aim", "Маленький непрозрачный статичный прицел и быстрый выбор оружия.", "SETTINGS · COMPACT", Color.FromArgb(52, 191, 119), false, Settings("hud_fastswitch", "1", "cl_dynamiccrosshair", "0", "cl_crosshair_size", "\"small\"", "cl_crosshair_translucent", "0", "cl_radartype", "0", "hud_centerid", "1")));
            profiles.Add(Profile("interface-large", Interface, "Large Aim", "Крупный непрозрачный прицел для высоких разрешений, остальные ресурсы HUD не меняются.", "SETTINGS · LARGE", Color.FromArgb(225, 166, 61), false, Settings("hud_fastswitch", "1", "cl_dynamiccrosshair", "0", "cl_crosshair_size", "\"large\"", "cl_crosshair_translucent", "0", "cl_radartype", "0", "hud_centerid", "1")));
            profiles.Add(Profile("interface-adaptive", Interface, "Adaptive Aim", "Динамический автоматический прицел и быстрый выбор оружия — только cvar-параметры.", "SETTINGS · ADAPTIVE", Color.FromArgb(144, 105, 205), false, Settings("hud_fastswitch", "1", "cl_dynamiccrosshair", "1", "cl_crosshair_size", "\"auto\"", "cl_crosshair_translucent", "1", "cl_radartype", "0", "hud_centerid", "1")));
            profiles.Add(Profile("interface-static", Interface, "Static Medium", "Средний статичный полупрозрачный прицел с классическим радаром.", "SETTINGS · STATIC", Color.FromArgb(85, 179, 188), false, Settings("hud_fastswitch", "1", "cl_dynamiccrosshair", "0", "cl_crosshair_size", "\"medium\"", "cl_crosshair_translucent", "1", "cl_radartype", "0", "hud_centerid", "1")));
            profiles.Add(Profile("interface-solid-radar", Interface, "Solid Radar", "Непрозрачный радар, центральный ID и компактный статичный прицел.", "SETTINGS · RADAR", Color.FromArgb(214, 87, 111), false, Settings("hud_fastswitch", "1", "cl_dynamiccrosshair", "0", "cl_crosshair_size", "\"small\"", "cl_crosshair_translucent", "0", "cl_radartype", "1", "hud_centerid", "1")));

            profiles.Add(Profile("effects-balanced", Effects, "Сбалансированные эффекты", "Умеренные декали, погода, тени, гильзы и дым. Только настройки эффектов.", "SETTINGS · DEFAULT", Color.FromArgb(52, 191, 119), true, Settings("r_decals", "1024", "mp_decals", "1024", "cl_weather", "1", "fastsprites", "0", "max_shells", "120", "max_smokepuffs", "120", "cl_shadows", "1", "cl_corpsestay", "600")));
            profiles.Add(Profile("effects-maximum", Effects, "Maximum Effects", "Больше декалей, дыма и гильз для современной системы; файлы ресурсов не заменяются.", "SETTINGS · MAX", Color.FromArgb(52, 164, 224), false, Settings("r_decals", "4096", "mp_decals", "4096", "cl_weather", "1", "fastsprites", "0", "max_shells", "300", "max_smokepuffs", "300", "cl_shadows", "1", "cl_corpsestay", "900")));
            profiles.Add(Profile("effects-competitive", Effects, "Competitive Effects", "Минимум дыма, гильз, теней и следов для стабильного FPS.", "SETTINGS · HIGH FPS", Color.FromArgb(224, 174, 63), false, Settings("r_decals", "300", "mp_decals", "300", "cl_weather", "0", "fastsprites", "2", "max_shells", "0", "max_smokepuffs", "0", "cl_shadows", "0", "cl_corpsestay", "0")));
            profiles.Add(Profile("effects-no-weather", Effects, "Без погоды", "Отключает погодные эффекты, сохраняя обычные декали, тени, дым и гильзы.", "SETTINGS · CLEAR", Color.FromArgb(91, 166, 190), false, Settings("r_decals", "1024", "mp_decals", "1024", "cl_weather", "0", "fastsprites", "0", "max_shells", "120", "max_smokepuffs", "120", "cl_shadows", "1", "cl_corpsestay", "600")));
            profiles.Add(Profile("effects-clean", Effects, "Clean Arena", "Убирает декали, погоду, тени, дым и гильзы только через настройки клиента.", "SETTINGS · CLEAN", Color.FromArgb(151, 104, 194), false, Settings("r_decals", "0", "mp_decals", "0", "cl_weather", "0", "fastsprites", "2", "max_shells", "0", "max_smokepuffs", "0", "cl_shadows", "0", "cl_corpsestay", "0")));
            profiles.Add(Profile("effects-classic", Effects, "Classic GoldSrc", "Компактные декали и классические значения дыма, гильз и времени отображения тел.", "SETTINGS · CLASSIC", Color.FromArgb(205, 132, 73), false, Settings("r_decals", "300", "mp_decals", "300", "cl_weather", "1", "fastsprites", "0", "max_shells", "120", "max_smokepuffs", "120", "cl_shadows", "1", "cl_corpsestay", "600")));
            return profiles;
        }

        /// <summary>
        /// Every profile added here shares one manifest, source, author and license text through
        /// ManifestProfile; only the ID, card text, accent colour and chosen preview indexes
        /// differ.
        /// </summary>
        private static void AddCssHdProfiles(List<CosmeticProfile> profiles)
        {
            // The trailing numbers index CssPreviewRelatives. Here 0 to 5 give a six-image gallery
            // whose first entry, preview.jpg, becomes the main preview.
            profiles.Add(ManifestProfile("players-css-hd", "CSS HD · Полный состав", "Все 10 моделей и VGUI-портретов из неизменённой CSS Player Models v2.1. Галерея содержит оригинальные снимки коллекции.", "FILES · VERIFIED · FULL", Color.FromArgb(225, 166, 61), 0, 1, 2, 3, 4, 5));
            profiles.Add(ManifestProfile("players-css-hd-ct", "CSS HD · Спецназ", "Пять CT-моделей и портретов из той же проверенной коллекции: urban, gsg9, sas, gign и spetsnaz.", "FILES · VERIFIED · SQUAD", Color.FromArgb(72, 151, 219), 6, 7, 8, 9, 10));
            // Indexes need not be contiguous or ascending. This gallery is 11, 12, 13, 14 and then
            // 0, and that order is what ValidateAssets compares against the manifest's list.
            profiles.Add(ManifestProfile("players-css-hd-t", "CSS HD · Террористы", "Пять T-моделей и портретов из той же проверенной коллекции: terror, leet, arctic, guerilla и militia.", "FILES · VERIFIED · SQUAD", Color.FromArgb(211, 101, 77), 11, 12, 13, 14, 0));
            profiles.Add(ManifestProfile("players-css-hd-arctic", "CSS HD · Arctic", "Модель Arctic и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(93, 166, 211), 0, 1, 2));
            profiles.Add(ManifestProfile("players-css-hd-gign", "CSS HD · GIGN", "Модель GIGN и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(76, 142, 213), 3, 4, 5));
            profiles.Add(ManifestProfile("players-css-hd-gsg9", "CSS HD · GSG-9", "Модель GSG-9 и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(62, 166, 190), 6, 7, 8));
            profiles.Add(ManifestProfile("players-css-hd-guerilla", "CSS HD · Guerilla", "Модель Guerilla и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(193, 114, 70), 9, 10, 11));
            profiles.Add(ManifestProfile("players-css-hd-leet", "CSS HD · Leet", "Модель Leet и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(187, 93, 80), 12, 13, 14));
            profiles.Add(ManifestProfile("players-css-hd-militia", "CSS HD · Militia", "Модель Militia и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(176, 128, 73), 0, 1, 14));
            profiles.Add(ManifestProfile("players-css-hd-sas", "CSS HD · SAS", "Модель SAS и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(67, 156, 189), 2, 3, 4));
            profiles.Add(ManifestProfile("players-css-hd-spetsnaz", "CSS HD · Spetsnaz", "Модель Spetsnaz и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(73, 134, 200), 5, 6, 7));
            profiles.Add(ManifestProfile("players-css-hd-terror", "CSS HD · Terror", "Модель Terror и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(205, 92, 72), 8, 9, 10));
            profiles.Add(ManifestProfile("players-css-hd-urban", "CSS HD · Urban", "Модель Urban и её VGUI-портрет из проверенной коллекции v2.1; остальные модели клиента не заменяются.", "FILES · VERIFIED · MODEL", Color.FromArgb(62, 146, 214), 11, 12, 13));
        }

        /// <summary>
        /// Builds a Players-category file pack backed by the shared manifest. The pack ID in the
        /// manifest is the profile ID itself, and ValidateAssets later demands exact equality of
        /// the card text and license fields with that manifest. Validate requires at least three
        /// distinct previews, so each call needs three or more different indexes.
        /// </summary>
        private static CosmeticProfile ManifestProfile(string id, string name, string description, string badge, Color accent, params int[] previewIndexes)
        {
            // Verified packs always get the same neutral model settings as the classic player
            // profile and are never the category default.
            CosmeticProfile profile = Profile(id, Players, name, description, badge, accent, false, Settings("cl_himodels", "0", "cl_minmodels", "0"));
            profile.IsVerifiedFilePack = true;
            profile.ManifestRelative = CssManifestRelative;
            profile.ManifestPackId = id;
            profile.SourceUrl = CssSourceUrl;
            profile.Author = CssAuthors;
            profile.LicenseSummary = CssLicenseSummary;
            profile.Redistribution = CssRedistribution;
            // The index-to-path projection runs immediately via ToArray, so an out-of-range index
            // throws here, during type initialization, rather than later.
            return WithGallery(profile, previewIndexes.Select(index => CssPreviewRelatives[index]).ToArray());
        }

        /// <summary>
        /// Mutates and returns the same instance so it can wrap a factory call inline.
        /// </summary>
        private static CosmeticProfile Hidden(CosmeticProfile profile)
        {
            profile.IsVisible = false;
            return profile;
        }

        /// <summary>
        /// Base factory that every other helper here starts from; it sets only the common card
        /// fields and leaves all file-related properties as CosmeticProfile's defaults.
        /// </summary>
        private static CosmeticProfile Profile(string id, string category, string name, string description, string badge, Color accent, bool isClassic, List<CosmeticSetting> settings)
        {
            return new CosmeticProfile { Id = id, Category = category, Name = name, Description = description, Badge = badge, Accent = accent, IsClassic = isClassic, Settings = settings };
        }

        /// <summary>
        /// Adds a source folder, a target folder and an optional single preview to a base profile.
        /// A non-blank source folder is what makes ValidateAssets require that folder to exist with
        /// at least one file under the game root.
        /// </summary>
        private static CosmeticProfile FileProfile(string id, string category, string name, string description, string badge, Color accent, string sourceRelative, string targetRelative, string previewRelative, string sourceUrl, List<CosmeticSetting> settings)
        {
            CosmeticProfile profile = Profile(id, category, name, description, badge, accent, false, settings);
            profile.SourceRelative = sourceRelative;
            profile.TargetRelative = targetRelative;
            profile.PreviewRelative = previewRelative;
            // A blank preview is kept as the PreviewRelative value but not added to the gallery
            // list, so ValidateAssets never tries to open it.
            if (!string.IsNullOrWhiteSpace(previewRelative)) profile.PreviewRelatives.Add(previewRelative);
            profile.SourceUrl = sourceUrl;
            return profile;
        }

        /// <summary>
        /// Replaces, rather than appends to, the gallery list, then points the single preview at
        /// its first entry.
        /// </summary>
        private static CosmeticProfile WithGallery(CosmeticProfile profile, params string[] previews)
        {
            // Blank paths are dropped and duplicates differing only in case collapse to one. For
            // example, two identical indexes in ManifestProfile would shrink the gallery, which
            // can push it under Validate's minimum of three.
            profile.PreviewRelatives = previews.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty gallery leaves PreviewRelative as an empty string instead of null.
            profile.PreviewRelative = profile.PreviewRelatives.FirstOrDefault() ?? string.Empty;
            return profile;
        }

        /// <summary>
        /// Import profiles carry no source or preview paths of their own; IsImport alone classifies
        /// them as file profiles for Validate's badge rule.
        /// </summary>
        private static CosmeticProfile ImportProfile(string id, string category, string name, string description, Color accent, string sourceUrl, List<CosmeticSetting> settings)
        {
            CosmeticProfile profile = Profile(id, category, name, description, "FILES · LOCAL IMPORT", accent, false, settings);
            profile.IsImport = true;
            profile.SourceUrl = sourceUrl;
            return profile;
        }

        /// <summary>
        /// Pairs arguments as key, value, key, value. An odd trailing argument is silently dropped.
        /// Example: ("a", "1", "b") runs the loop once, at i = 0 since 1 &lt; 3, adds a=1, and
        /// stops at i = 2 because 3 &lt; 3 fails.
        /// </summary>
        private static List<CosmeticSetting> Settings(params string[] values)
        {
            List<CosmeticSetting> settings = new List<CosmeticSetting>();
            for (int i = 0; i + 1 < values.Length; i += 2) settings.Add(new CosmeticSetting(values[i], values[i + 1]));
            return settings;
        }

        /// <summary>
        /// Checks catalog-only rules and throws InvalidDataException on the first breach; nothing
        /// on disk is read here. Messages are in Russian like the rest of the user-facing text.
        /// </summary>
        public static void Validate()
        {
            // Minimum sizes: six categories and at least 35 profiles in total and at least 35
            // visible ones, so hiding or removing profiles can trip this.
            if (CategoryOrder.Length < 6 || Profiles.Count < 35 || VisibleProfileCount < 35)
                throw new InvalidDataException("Каталог мастерской слишком мал.");
            if (VerifiedFilePackCount < 12)
                throw new InvalidDataException("Каталог мастерской должен содержать не менее 12 проверенных FILES-паков.");
            // IDs are grouped case-insensitively, so "Weapons-Focus" and "weapons-focus" count as
            // duplicates, matching Find's case-insensitive lookup.
            if (Profiles.GroupBy(profile => profile.Id, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() != 1))
                throw new InvalidDataException("Каталог мастерской содержит повторяющийся ID.");
            // Only visible profiles count here, so a hidden classic profile would not satisfy a
            // category, and two visible classic profiles would fail it too.
            foreach (string category in CategoryOrder)
            {
                List<CosmeticProfile> categoryProfiles = Profiles.Where(profile => profile.Category == category && profile.IsVisible).ToList();
                if (categoryProfiles.Count == 0 || categoryProfiles.Count(profile => profile.IsClassic) != 1)
                    throw new InvalidDataException("Категория мастерской не имеет единственного профиля по умолчанию: " + category);
            }
            foreach (CosmeticProfile profile in Profiles)
            {
                // IDs may hold only letters, digits and hyphens. char.IsLetterOrDigit also accepts
                // non-Latin letters, so Cyrillic IDs would pass.
                if (string.IsNullOrWhiteSpace(profile.Id) || profile.Id.Any(character => !char.IsLetterOrDigit(character) && character != '-'))
                    throw new InvalidDataException("Некорректный ID профиля мастерской.");
                // Any of these may be null or blank; such entries are skipped by the whitespace
                // test on the loop below.
                string[] pathsToValidate = new string[] { profile.SourceRelative, profile.TargetRelative, profile.ManifestRelative };
                foreach (string path in pathsToValidate.Concat(profile.PreviewRelatives ?? new List<string>())) if (!string.IsNullOrWhiteSpace(path))
                {
                    // Forward slashes are turned into backslashes first, so "../x" and "..\x" are
                    // both caught by the segment test.
                    string normalized = path.Replace('/', '\\');
                    // Rejects rooted paths such as "C:\x" or "\x" and any literal ".." segment.
                    // Example: "a\..\b" splits into "a", "..", "b" and is refused, while "a..b" is
                    // allowed because no segment equals "..".
                    if (Path.IsPathRooted(normalized) || normalized.Split('\\').Any(segment => segment == ".."))
                        throw new InvalidDataException("Небезопасный путь в каталоге мастерской: " + path);
                }
                // A profile counts as a file profile if it is an import, a verified pack or has a
                // source folder. Such profiles must have a badge starting with "FILES ·", compared
                // ordinally with the middle-dot character included.
                if ((profile.IsImport || profile.IsVerifiedFilePack || !string.IsNullOrWhiteSpace(profile.SourceRelative)) && !profile.Badge.StartsWith("FILES ·", StringComparison.Ordinal))
                    throw new InvalidDataException("Файловый профиль должен быть явно помечен как FILES: " + profile.Id);
                // The exact complement of the previous rule: every other profile is a settings
                // preset and must have a badge starting with "SETTINGS ·", so each profile falls
                // under exactly one of the two prefixes.
                if (!(profile.IsImport || profile.IsVerifiedFilePack || !string.IsNullOrWhiteSpace(profile.SourceRelative)) && !profile.Badge.StartsWith("SETTINGS ·", StringComparison.Ordinal))
                    throw new InvalidDataException("Профиль настроек должен быть явно помечен как SETTINGS: " + profile.Id);
                if (profile.IsVerifiedFilePack)
                {
                    // A verified pack must be visible and carry its manifest path, pack ID,
                    // source, author, license and redistribution text, plus at least three gallery
                    // previews after WithGallery's de-duplication.
                    if (!profile.IsVisible || string.IsNullOrWhiteSpace(profile.ManifestRelative) || string.IsNullOrWhiteSpace(profile.ManifestPackId) || profile.PreviewRelatives.Count < 3 || string.IsNullOrWhiteSpace(profile.Author) || string.IsNullOrWhiteSpace(profile.LicenseSummary) || string.IsNullOrWhiteSpace(profile.Redistribution) || string.IsNullOrWhiteSpace(profile.SourceUrl))
                        throw new InvalidDataException("Неполные сведения проверенного FILES-пака: " + profile.Id);
                    Uri sourceUri;
                    // The source must parse as an absolute URI with the https scheme; a relative
                    // link or http fails.
                    if (!Uri.TryCreate(profile.SourceUrl, UriKind.Absolute, out sourceUri) || sourceUri.Scheme != Uri.UriSchemeHttps)
                        throw new InvalidDataException("Источник проверенного FILES-пака должен использовать HTTPS: " + profile.Id);
                }
                // Settings lists are iterated directly, so every profile must have a non-null
                // Settings list, which the Profile factory always supplies.
                foreach (CosmeticSetting setting in profile.Settings)
                {
                    // Keys allow only letters, digits and underscore. Values may be empty but not
                    // null, and must not contain CR, LF or ';', characters that would end a line
                    // or start a new command in console-style config text.
                    if (string.IsNullOrWhiteSpace(setting.Key) || setting.Key.Any(character => !char.IsLetterOrDigit(character) && character != '_') || setting.Value == null || setting.Value.IndexOfAny(new char[] { '\r', '\n', ';' }) >= 0)
                        throw new InvalidDataException("Некорректная настройка профиля: " + profile.Id);
                }
            }
        }

        /// <summary>
        /// Checks each visible profile against files under rootPath and throws on the first missing
        /// or mismatched item. Hidden profiles are not checked at all.
        /// </summary>
        public static void ValidateAssets(string rootPath)
        {
            // Trailing separators are trimmed so SafeCatalogPath can append exactly one. Example:
            // "C:\game\" becomes "C:\game", and the required prefix is "C:\game\". A drive root
            // "C:\" trims to "C:" and still yields the prefix "C:\"; SafeCatalogPath combines under
            // "C:\" too, never the drive-relative "C:".
            string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Keyed by manifest path, ignoring case, so a manifest shared by many profiles is
            // loaded and checked only once per call.
            Dictionary<string, WorkshopManifestBundle> manifestBundles = new Dictionary<string, WorkshopManifestBundle>(StringComparer.OrdinalIgnoreCase);
            foreach (CosmeticProfile profile in Profiles)
            {
                if (!profile.IsVisible)
                    continue;
                // Verified packs are checked only against their manifest bundle. The continue
                // below skips the source-folder and preview-file checks that apply to other
                // profiles.
                if (profile.IsVerifiedFilePack)
                {
                    WorkshopManifestBundle bundle;
                    // Loads on first use and caches the bundle; a load failure propagates out of
                    // this method unchanged.
                    if (!manifestBundles.TryGetValue(profile.ManifestRelative, out bundle))
                    {
                        bundle = WorkshopManifestLoader.Load(root, profile.ManifestRelative);
                        manifestBundles[profile.ManifestRelative] = bundle;
                    }
                    WorkshopResolvedPack resolvedPack;
                    // ManifestPackId must name a pack in the bundle; a missing pack is reported
                    // with the profile ID.
                    if (!bundle.Packs.TryGetValue(profile.ManifestPackId, out resolvedPack))
                        throw new InvalidDataException("Пак отсутствует в проверенном манифесте: " + profile.Id);
                    // Card text, category, author, source and license fields must equal the
                    // manifest's values exactly under ordinal comparison, so even a case or
                    // whitespace difference is a mismatch.
                    if (!string.Equals(resolvedPack.Id, profile.Id, StringComparison.Ordinal)
                        || !string.Equals(resolvedPack.Title, profile.Name, StringComparison.Ordinal)
                        || !string.Equals(resolvedPack.Description, profile.Description, StringComparison.Ordinal)
                        || !string.Equals(resolvedPack.Badge, profile.Badge, StringComparison.Ordinal)
                        || !string.Equals(resolvedPack.Category, profile.Category, StringComparison.Ordinal)
                        || !string.Equals(bundle.Evidence.AuthorsDisplay, profile.Author, StringComparison.Ordinal)
                        || !string.Equals(bundle.Evidence.SourceUrl, profile.SourceUrl, StringComparison.Ordinal)
                        || !string.Equals(bundle.Evidence.LicenseSummary, profile.LicenseSummary, StringComparison.Ordinal)
                        || !string.Equals(bundle.Evidence.Redistribution, profile.Redistribution, StringComparison.Ordinal))
                        throw new InvalidDataException("Карточка не совпадает с проверенным манифестом: " + profile.Id);
                    // Galleries must have the same paths in the same order; only the letter case
                    // of the paths is ignored.
                    if (!resolvedPack.PreviewRelatives.SequenceEqual(profile.PreviewRelatives, StringComparer.OrdinalIgnoreCase))
                        throw new InvalidDataException("Галерея карточки не совпадает с проверенным манифестом: " + profile.Id);
                    continue;
                }
                // Only profiles with a source folder are checked here; settings presets and import
                // profiles have none and skip this check.
                if (!string.IsNullOrWhiteSpace(profile.SourceRelative))
                {
                    string source = SafeCatalogPath(root, profile.SourceRelative);
                    // The folder must exist and contain at least one file somewhere beneath it; an
                    // empty tree, even with subfolders, fails.
                    if (!Directory.Exists(source) || Directory.GetFiles(source, "*", SearchOption.AllDirectories).Length == 0)
                        throw new DirectoryNotFoundException("Не найдены файлы профиля мастерской: " + profile.Name);
                }
                // Every gallery path must exist and load as an image; profiles with an empty
                // gallery pass trivially.
                foreach (string previewRelative in profile.PreviewRelatives ?? new List<string>())
                {
                    string preview = SafeCatalogPath(root, previewRelative);
                    if (!File.Exists(preview)) throw new FileNotFoundException("Не найден preview профиля мастерской.", preview);
                    // The image is disposed after the size check. A file that exists but cannot be
                    // decoded fails inside ImageLoader.LoadUnlocked rather than at the width and
                    // height test.
                    using (Image image = ImageLoader.LoadUnlocked(preview))
                        if (image.Width < 1 || image.Height < 1) throw new InvalidDataException("Preview профиля повреждён: " + profile.Name);
                }
            }
        }

        /// <summary>
        /// Resolves a catalog-relative path under root and refuses any result that lands outside
        /// it. Example: root "C:\game" with "..\x" resolves to "C:\x", which lacks the prefix
        /// "C:\game\" and throws.
        /// </summary>
        private static string SafeCatalogPath(string root, string relative)
        {
            // The separator appended to root keeps a trimmed drive root like "C:" from being
            // combined drive-relative. GetFullPath then collapses any "." and ".." segments before
            // the prefix test.
            string path = Path.GetFullPath(Path.Combine(root + Path.DirectorySeparatorChar, relative));
            // The test adds a trailing separator, so a sibling such as "C:\game2\x" does not pass
            // as being under "C:\game". Case is ignored, matching Windows path comparison.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь каталога выходит за пределы сборки.");
            return path;
        }
    }
}
