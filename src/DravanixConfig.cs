/*
 * Builds and holds every BepInEx setting for the restyled pre-raid screens. The constructor must
 * run first: it stores the ConfigFile, then calls the private Bind helper once per entry, placing
 * each entry under one of two section names and keying it by the property's own name, so all
 * entries exist as soon as construction ends. Per-point entries are built in a loop over the
 * location view's known labels and kept in four case-insensitive dictionaries. Callers keep the
 * ConfigEntry objects and read their Value when needed; nothing in this class reads the values
 * itself.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Dravanix.Core.PreRaid.UI;

namespace Dravanix.Core
{
    /// <summary>
    /// The plug-in's config: every entry the pre-raid character and location screens read or
    /// re-apply live. Keys equal the member names; offsets default to 0, scales and multipliers to 1.
    /// </summary>
    public sealed class DravanixConfig
    {
        /// <summary>
        /// Section headers in the config file. A saved value is found by section plus key, so
        /// renaming either constant makes every entry under it start again from its default, and
        /// the old values stay in the file unread.
        /// </summary>
        private const string Character = "PreRaid - Character Selection";
        /// <summary>
        /// Used for the time entries onward, including all per-point entries built in the loop at
        /// the end of the constructor.
        /// </summary>
        private const string Location = "PreRaid - Location Selection";

        /// <summary>
        /// Kept only for Bind. It must be assigned before the first Bind call, which is why the
        /// constructor sets it first; otherwise every Bind would dereference null.
        /// </summary>
        private readonly ConfigFile _config;

        /// <summary>
        /// Only this entry and the next are bool; every other fixed entry is float. Both default to
        /// true, so a fresh config starts with both switched on.
        /// </summary>
        public ConfigEntry<bool> PreRaidCharacterUiEnabled { get; }
        public ConfigEntry<bool> PreRaidTransparentModelOverlayEnabled { get; }
        /// <summary>
        /// Scale defaults to 1 and the two offsets below it to 0. Read as the bound description
        /// does, with offsets added and scales multiplied, these defaults leave things unchanged
        /// until a user edits them.
        /// </summary>
        public ConfigEntry<float> PreRaidCharacterUiScale { get; }
        public ConfigEntry<float> PreRaidCharacterUiXOffset { get; }
        public ConfigEntry<float> PreRaidCharacterUiYOffset { get; }
        /// <summary>
        /// From here most parts come as an X offset, Y offset and Scale triple, bound with defaults
        /// 0, 0 and 1; the header gets its own triple.
        /// </summary>
        public ConfigEntry<float> PreRaidHeaderXOffset { get; }
        public ConfigEntry<float> PreRaidHeaderYOffset { get; }
        public ConfigEntry<float> PreRaidHeaderScale { get; }
        /// <summary>
        /// Title and subtitle each have a triple separate from the header's, so each of the three
        /// can be moved and scaled on its own.
        /// </summary>
        public ConfigEntry<float> PreRaidHeaderTitleXOffset { get; }
        public ConfigEntry<float> PreRaidHeaderTitleYOffset { get; }
        public ConfigEntry<float> PreRaidHeaderTitleScale { get; }
        public ConfigEntry<float> PreRaidHeaderSubtitleXOffset { get; }
        public ConfigEntry<float> PreRaidHeaderSubtitleYOffset { get; }
        public ConfigEntry<float> PreRaidHeaderSubtitleScale { get; }
        /// <summary>
        /// The stage strip and the three numbered stages each have a triple. There are exactly
        /// three numbered groups, Stage1 to Stage3; a fourth stage would need new properties and
        /// new Bind lines.
        /// </summary>
        public ConfigEntry<float> PreRaidStageStripXOffset { get; }
        public ConfigEntry<float> PreRaidStageStripYOffset { get; }
        public ConfigEntry<float> PreRaidStageStripScale { get; }
        public ConfigEntry<float> PreRaidStage1XOffset { get; }
        public ConfigEntry<float> PreRaidStage1YOffset { get; }
        public ConfigEntry<float> PreRaidStage1Scale { get; }
        public ConfigEntry<float> PreRaidStage2XOffset { get; }
        public ConfigEntry<float> PreRaidStage2YOffset { get; }
        public ConfigEntry<float> PreRaidStage2Scale { get; }
        public ConfigEntry<float> PreRaidStage3XOffset { get; }
        public ConfigEntry<float> PreRaidStage3YOffset { get; }
        public ConfigEntry<float> PreRaidStage3Scale { get; }
        /// <summary>
        /// Progress and hint triples are the last shared character-screen parts before the per-side
        /// groups.
        /// </summary>
        public ConfigEntry<float> PreRaidStageProgressXOffset { get; }
        public ConfigEntry<float> PreRaidStageProgressYOffset { get; }
        public ConfigEntry<float> PreRaidStageProgressScale { get; }
        public ConfigEntry<float> PreRaidHintXOffset { get; }
        public ConfigEntry<float> PreRaidHintYOffset { get; }
        public ConfigEntry<float> PreRaidHintScale { get; }
        /// <summary>
        /// The Scav side has six parts (plate, accent, kicker, title, description, select), each a
        /// triple, giving 18 entries; the PMC group below mirrors it name for name.
        /// </summary>
        public ConfigEntry<float> PreRaidScavPlateXOffset { get; }
        public ConfigEntry<float> PreRaidScavPlateYOffset { get; }
        public ConfigEntry<float> PreRaidScavPlateScale { get; }
        public ConfigEntry<float> PreRaidScavAccentXOffset { get; }
        public ConfigEntry<float> PreRaidScavAccentYOffset { get; }
        public ConfigEntry<float> PreRaidScavAccentScale { get; }
        public ConfigEntry<float> PreRaidScavKickerXOffset { get; }
        public ConfigEntry<float> PreRaidScavKickerYOffset { get; }
        public ConfigEntry<float> PreRaidScavKickerScale { get; }
        public ConfigEntry<float> PreRaidScavTitleXOffset { get; }
        public ConfigEntry<float> PreRaidScavTitleYOffset { get; }
        public ConfigEntry<float> PreRaidScavTitleScale { get; }
        public ConfigEntry<float> PreRaidScavDescriptionXOffset { get; }
        public ConfigEntry<float> PreRaidScavDescriptionYOffset { get; }
        public ConfigEntry<float> PreRaidScavDescriptionScale { get; }
        public ConfigEntry<float> PreRaidScavSelectXOffset { get; }
        public ConfigEntry<float> PreRaidScavSelectYOffset { get; }
        public ConfigEntry<float> PreRaidScavSelectScale { get; }
        /// <summary>
        /// Mirror of the Scav group in the same order, so each Scav key has a PMC twin that differs
        /// only in the side word.
        /// </summary>
        public ConfigEntry<float> PreRaidPmcPlateXOffset { get; }
        public ConfigEntry<float> PreRaidPmcPlateYOffset { get; }
        public ConfigEntry<float> PreRaidPmcPlateScale { get; }
        public ConfigEntry<float> PreRaidPmcAccentXOffset { get; }
        public ConfigEntry<float> PreRaidPmcAccentYOffset { get; }
        public ConfigEntry<float> PreRaidPmcAccentScale { get; }
        public ConfigEntry<float> PreRaidPmcKickerXOffset { get; }
        public ConfigEntry<float> PreRaidPmcKickerYOffset { get; }
        public ConfigEntry<float> PreRaidPmcKickerScale { get; }
        public ConfigEntry<float> PreRaidPmcTitleXOffset { get; }
        public ConfigEntry<float> PreRaidPmcTitleYOffset { get; }
        public ConfigEntry<float> PreRaidPmcTitleScale { get; }
        public ConfigEntry<float> PreRaidPmcDescriptionXOffset { get; }
        public ConfigEntry<float> PreRaidPmcDescriptionYOffset { get; }
        public ConfigEntry<float> PreRaidPmcDescriptionScale { get; }
        public ConfigEntry<float> PreRaidPmcSelectXOffset { get; }
        public ConfigEntry<float> PreRaidPmcSelectYOffset { get; }
        public ConfigEntry<float> PreRaidPmcSelectScale { get; }
        /// <summary>
        /// Back and Next for the character screen. The location screen binds its own separately
        /// named back and button entries, so changing these never moves those.
        /// </summary>
        public ConfigEntry<float> PreRaidBackXOffset { get; }
        public ConfigEntry<float> PreRaidBackYOffset { get; }
        public ConfigEntry<float> PreRaidBackScale { get; }
        public ConfigEntry<float> PreRaidNextXOffset { get; }
        public ConfigEntry<float> PreRaidNextYOffset { get; }
        public ConfigEntry<float> PreRaidNextScale { get; }
        /// <summary>
        /// A model gets seven entries: X, Y and Z offsets plus pitch, yaw and roll, all defaulting
        /// to 0, and a scale defaulting to 1. The shared description gives degrees as the unit
        /// option, which fits the three rotation entries.
        /// </summary>
        public ConfigEntry<float> PreRaidPmcModelXOffset { get; }
        public ConfigEntry<float> PreRaidPmcModelYOffset { get; }
        public ConfigEntry<float> PreRaidPmcModelZOffset { get; }
        public ConfigEntry<float> PreRaidPmcModelPitch { get; }
        public ConfigEntry<float> PreRaidPmcModelYaw { get; }
        public ConfigEntry<float> PreRaidPmcModelRoll { get; }
        public ConfigEntry<float> PreRaidPmcModelScale { get; }
        /// <summary>
        /// The same seven entries for the Scav model, bound right after the PMC ones and with the
        /// same defaults.
        /// </summary>
        public ConfigEntry<float> PreRaidScavModelXOffset { get; }
        public ConfigEntry<float> PreRaidScavModelYOffset { get; }
        public ConfigEntry<float> PreRaidScavModelZOffset { get; }
        public ConfigEntry<float> PreRaidScavModelPitch { get; }
        public ConfigEntry<float> PreRaidScavModelYaw { get; }
        public ConfigEntry<float> PreRaidScavModelRoll { get; }
        public ConfigEntry<float> PreRaidScavModelScale { get; }
        /// <summary>
        /// A light gets nine entries: position and rotation like a model, then intensity and range
        /// defaulting to 1 and spot angle defaulting to 0, so not every non-offset entry starts at
        /// 1.
        /// </summary>
        public ConfigEntry<float> PreRaidPmcLightXOffset { get; }
        public ConfigEntry<float> PreRaidPmcLightYOffset { get; }
        public ConfigEntry<float> PreRaidPmcLightZOffset { get; }
        public ConfigEntry<float> PreRaidPmcLightPitch { get; }
        public ConfigEntry<float> PreRaidPmcLightYaw { get; }
        public ConfigEntry<float> PreRaidPmcLightRoll { get; }
        public ConfigEntry<float> PreRaidPmcLightIntensity { get; }
        public ConfigEntry<float> PreRaidPmcLightRange { get; }
        public ConfigEntry<float> PreRaidPmcLightSpotAngle { get; }
        /// <summary>
        /// Scav light, with the same nine keys and defaults as the PMC light above.
        /// </summary>
        public ConfigEntry<float> PreRaidScavLightXOffset { get; }
        public ConfigEntry<float> PreRaidScavLightYOffset { get; }
        public ConfigEntry<float> PreRaidScavLightZOffset { get; }
        public ConfigEntry<float> PreRaidScavLightPitch { get; }
        public ConfigEntry<float> PreRaidScavLightYaw { get; }
        public ConfigEntry<float> PreRaidScavLightRoll { get; }
        public ConfigEntry<float> PreRaidScavLightIntensity { get; }
        public ConfigEntry<float> PreRaidScavLightRange { get; }
        public ConfigEntry<float> PreRaidScavLightSpotAngle { get; }
        /// <summary>
        /// Native highlight triples for each side; these are the last entries in the Character
        /// section.
        /// </summary>
        public ConfigEntry<float> PreRaidPmcNativeHighlightXOffset { get; }
        public ConfigEntry<float> PreRaidPmcNativeHighlightYOffset { get; }
        public ConfigEntry<float> PreRaidPmcNativeHighlightScale { get; }
        public ConfigEntry<float> PreRaidScavNativeHighlightXOffset { get; }
        public ConfigEntry<float> PreRaidScavNativeHighlightYOffset { get; }
        public ConfigEntry<float> PreRaidScavNativeHighlightScale { get; }
        /// <summary>
        /// Location section starts here: time, weather, weather icon and info each take an X, Y,
        /// Scale triple.
        /// </summary>
        public ConfigEntry<float> PreRaidLocationTimeXOffset { get; }
        public ConfigEntry<float> PreRaidLocationTimeYOffset { get; }
        public ConfigEntry<float> PreRaidLocationTimeScale { get; }
        public ConfigEntry<float> PreRaidLocationWeatherXOffset { get; }
        public ConfigEntry<float> PreRaidLocationWeatherYOffset { get; }
        public ConfigEntry<float> PreRaidLocationWeatherScale { get; }
        public ConfigEntry<float> PreRaidLocationWeatherIconXOffset { get; }
        public ConfigEntry<float> PreRaidLocationWeatherIconYOffset { get; }
        public ConfigEntry<float> PreRaidLocationWeatherIconScale { get; }
        public ConfigEntry<float> PreRaidLocationInfoXOffset { get; }
        public ConfigEntry<float> PreRaidLocationInfoYOffset { get; }
        public ConfigEntry<float> PreRaidLocationInfoScale { get; }
        /// <summary>
        /// PreRaidLocationBack and PreRaidLocationBackButton are two distinct triples under
        /// separate keys; neither value feeds the other.
        /// </summary>
        public ConfigEntry<float> PreRaidLocationBackXOffset { get; }
        public ConfigEntry<float> PreRaidLocationBackYOffset { get; }
        public ConfigEntry<float> PreRaidLocationBackScale { get; }
        public ConfigEntry<float> PreRaidLocationBackButtonXOffset { get; }
        public ConfigEntry<float> PreRaidLocationBackButtonYOffset { get; }
        public ConfigEntry<float> PreRaidLocationBackButtonScale { get; }
        /// <summary>
        /// Next button triple, followed by a hover tag that has offsets only.
        /// </summary>
        public ConfigEntry<float> PreRaidLocationNextButtonXOffset { get; }
        public ConfigEntry<float> PreRaidLocationNextButtonYOffset { get; }
        public ConfigEntry<float> PreRaidLocationNextButtonScale { get; }
        /// <summary>
        /// Only X and Y exist for the hover tag; there is no scale entry for it.
        /// </summary>
        public ConfigEntry<float> PreRaidLocationNextHoverTagXOffset { get; }
        public ConfigEntry<float> PreRaidLocationNextHoverTagYOffset { get; }
        /// <summary>
        /// Location-screen models repeat the seven-entry model pattern under their own keys, so a
        /// side can be placed differently on each screen.
        /// </summary>
        public ConfigEntry<float> PreRaidLocationPmcModelXOffset { get; }
        public ConfigEntry<float> PreRaidLocationPmcModelYOffset { get; }
        public ConfigEntry<float> PreRaidLocationPmcModelZOffset { get; }
        public ConfigEntry<float> PreRaidLocationPmcModelPitch { get; }
        public ConfigEntry<float> PreRaidLocationPmcModelYaw { get; }
        public ConfigEntry<float> PreRaidLocationPmcModelRoll { get; }
        public ConfigEntry<float> PreRaidLocationPmcModelScale { get; }
        /// <summary>
        /// Scav counterpart of the location PMC model. These are the last fixed entries bound, just
        /// before the per-point loop.
        /// </summary>
        public ConfigEntry<float> PreRaidLocationScavModelXOffset { get; }
        public ConfigEntry<float> PreRaidLocationScavModelYOffset { get; }
        public ConfigEntry<float> PreRaidLocationScavModelZOffset { get; }
        public ConfigEntry<float> PreRaidLocationScavModelPitch { get; }
        public ConfigEntry<float> PreRaidLocationScavModelYaw { get; }
        public ConfigEntry<float> PreRaidLocationScavModelRoll { get; }
        public ConfigEntry<float> PreRaidLocationScavModelScale { get; }

        /// <summary>Per map point, keyed by the native location label (case-insensitive).</summary>
        public Dictionary<string, ConfigEntry<bool>> PreRaidLocationPointVisible { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These three maps and the visibility map above are filled in one loop over the same
        /// labels, so a label present in one is present in all four. A label outside the known set
        /// has no entry, and the indexer then throws KeyNotFoundException, so unknown labels need
        /// TryGetValue.
        /// </summary>
        public Dictionary<string, ConfigEntry<float>> PreRaidLocationPointXOffset { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ConfigEntry<float>> PreRaidLocationPointYOffset { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ConfigEntry<float>> PreRaidLocationPointScale { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs eagerly and creates every entry, so it must finish before any code reads Settings;
        /// the plug-in's Awake builds it before enabling patches.
        /// </summary>
        public DravanixConfig(ConfigFile config)
        {
            _config = config;
            // The key comes from nameof, so renaming a property changes its key, and a value saved
            // under the old key is no longer read.
            PreRaidCharacterUiEnabled = Bind(Character, nameof(PreRaidCharacterUiEnabled), true);
            PreRaidTransparentModelOverlayEnabled = Bind(Character, nameof(PreRaidTransparentModelOverlayEnabled), true);
            // Float literals carry the f suffix so Bind infers float and matches the
            // ConfigEntry<float> property. A bare 1 would infer int and fail to compile on
            // assignment.
            PreRaidCharacterUiScale = Bind(Character, nameof(PreRaidCharacterUiScale), 1f);
            PreRaidCharacterUiXOffset = Bind(Character, nameof(PreRaidCharacterUiXOffset), 0f);
            PreRaidCharacterUiYOffset = Bind(Character, nameof(PreRaidCharacterUiYOffset), 0f);
            PreRaidHeaderXOffset = Bind(Character, nameof(PreRaidHeaderXOffset), 0f);
            PreRaidHeaderYOffset = Bind(Character, nameof(PreRaidHeaderYOffset), 0f);
            PreRaidHeaderScale = Bind(Character, nameof(PreRaidHeaderScale), 1f);
            PreRaidHeaderTitleXOffset = Bind(Character, nameof(PreRaidHeaderTitleXOffset), 0f);
            PreRaidHeaderTitleYOffset = Bind(Character, nameof(PreRaidHeaderTitleYOffset), 0f);
            PreRaidHeaderTitleScale = Bind(Character, nameof(PreRaidHeaderTitleScale), 1f);
            PreRaidHeaderSubtitleXOffset = Bind(Character, nameof(PreRaidHeaderSubtitleXOffset), 0f);
            PreRaidHeaderSubtitleYOffset = Bind(Character, nameof(PreRaidHeaderSubtitleYOffset), 0f);
            PreRaidHeaderSubtitleScale = Bind(Character, nameof(PreRaidHeaderSubtitleScale), 1f);
            PreRaidStageStripXOffset = Bind(Character, nameof(PreRaidStageStripXOffset), 0f);
            PreRaidStageStripYOffset = Bind(Character, nameof(PreRaidStageStripYOffset), 0f);
            PreRaidStageStripScale = Bind(Character, nameof(PreRaidStageStripScale), 1f);
            PreRaidStage1XOffset = Bind(Character, nameof(PreRaidStage1XOffset), 0f);
            PreRaidStage1YOffset = Bind(Character, nameof(PreRaidStage1YOffset), 0f);
            PreRaidStage1Scale = Bind(Character, nameof(PreRaidStage1Scale), 1f);
            PreRaidStage2XOffset = Bind(Character, nameof(PreRaidStage2XOffset), 0f);
            PreRaidStage2YOffset = Bind(Character, nameof(PreRaidStage2YOffset), 0f);
            PreRaidStage2Scale = Bind(Character, nameof(PreRaidStage2Scale), 1f);
            PreRaidStage3XOffset = Bind(Character, nameof(PreRaidStage3XOffset), 0f);
            PreRaidStage3YOffset = Bind(Character, nameof(PreRaidStage3YOffset), 0f);
            PreRaidStage3Scale = Bind(Character, nameof(PreRaidStage3Scale), 1f);
            PreRaidStageProgressXOffset = Bind(Character, nameof(PreRaidStageProgressXOffset), 0f);
            PreRaidStageProgressYOffset = Bind(Character, nameof(PreRaidStageProgressYOffset), 0f);
            PreRaidStageProgressScale = Bind(Character, nameof(PreRaidStageProgressScale), 1f);
            PreRaidHintXOffset = Bind(Character, nameof(PreRaidHintXOffset), 0f);
            PreRaidHintYOffset = Bind(Character, nameof(PreRaidHintYOffset), 0f);
            PreRaidHintScale = Bind(Character, nameof(PreRaidHintScale), 1f);
            PreRaidScavPlateXOffset = Bind(Character, nameof(PreRaidScavPlateXOffset), 0f);
            PreRaidScavPlateYOffset = Bind(Character, nameof(PreRaidScavPlateYOffset), 0f);
            PreRaidScavPlateScale = Bind(Character, nameof(PreRaidScavPlateScale), 1f);
            PreRaidScavAccentXOffset = Bind(Character, nameof(PreRaidScavAccentXOffset), 0f);
            PreRaidScavAccentYOffset = Bind(Character, nameof(PreRaidScavAccentYOffset), 0f);
            PreRaidScavAccentScale = Bind(Character, nameof(PreRaidScavAccentScale), 1f);
            PreRaidScavKickerXOffset = Bind(Character, nameof(PreRaidScavKickerXOffset), 0f);
            PreRaidScavKickerYOffset = Bind(Character, nameof(PreRaidScavKickerYOffset), 0f);
            PreRaidScavKickerScale = Bind(Character, nameof(PreRaidScavKickerScale), 1f);
            PreRaidScavTitleXOffset = Bind(Character, nameof(PreRaidScavTitleXOffset), 0f);
            PreRaidScavTitleYOffset = Bind(Character, nameof(PreRaidScavTitleYOffset), 0f);
            PreRaidScavTitleScale = Bind(Character, nameof(PreRaidScavTitleScale), 1f);
            PreRaidScavDescriptionXOffset = Bind(Character, nameof(PreRaidScavDescriptionXOffset), 0f);
            PreRaidScavDescriptionYOffset = Bind(Character, nameof(PreRaidScavDescriptionYOffset), 0f);
            PreRaidScavDescriptionScale = Bind(Character, nameof(PreRaidScavDescriptionScale), 1f);
            PreRaidScavSelectXOffset = Bind(Character, nameof(PreRaidScavSelectXOffset), 0f);
            PreRaidScavSelectYOffset = Bind(Character, nameof(PreRaidScavSelectYOffset), 0f);
            PreRaidScavSelectScale = Bind(Character, nameof(PreRaidScavSelectScale), 1f);
            PreRaidPmcPlateXOffset = Bind(Character, nameof(PreRaidPmcPlateXOffset), 0f);
            PreRaidPmcPlateYOffset = Bind(Character, nameof(PreRaidPmcPlateYOffset), 0f);
            PreRaidPmcPlateScale = Bind(Character, nameof(PreRaidPmcPlateScale), 1f);
            PreRaidPmcAccentXOffset = Bind(Character, nameof(PreRaidPmcAccentXOffset), 0f);
            PreRaidPmcAccentYOffset = Bind(Character, nameof(PreRaidPmcAccentYOffset), 0f);
            PreRaidPmcAccentScale = Bind(Character, nameof(PreRaidPmcAccentScale), 1f);
            PreRaidPmcKickerXOffset = Bind(Character, nameof(PreRaidPmcKickerXOffset), 0f);
            PreRaidPmcKickerYOffset = Bind(Character, nameof(PreRaidPmcKickerYOffset), 0f);
            PreRaidPmcKickerScale = Bind(Character, nameof(PreRaidPmcKickerScale), 1f);
            PreRaidPmcTitleXOffset = Bind(Character, nameof(PreRaidPmcTitleXOffset), 0f);
            PreRaidPmcTitleYOffset = Bind(Character, nameof(PreRaidPmcTitleYOffset), 0f);
            PreRaidPmcTitleScale = Bind(Character, nameof(PreRaidPmcTitleScale), 1f);
            PreRaidPmcDescriptionXOffset = Bind(Character, nameof(PreRaidPmcDescriptionXOffset), 0f);
            PreRaidPmcDescriptionYOffset = Bind(Character, nameof(PreRaidPmcDescriptionYOffset), 0f);
            PreRaidPmcDescriptionScale = Bind(Character, nameof(PreRaidPmcDescriptionScale), 1f);
            PreRaidPmcSelectXOffset = Bind(Character, nameof(PreRaidPmcSelectXOffset), 0f);
            PreRaidPmcSelectYOffset = Bind(Character, nameof(PreRaidPmcSelectYOffset), 0f);
            PreRaidPmcSelectScale = Bind(Character, nameof(PreRaidPmcSelectScale), 1f);
            PreRaidBackXOffset = Bind(Character, nameof(PreRaidBackXOffset), 0f);
            PreRaidBackYOffset = Bind(Character, nameof(PreRaidBackYOffset), 0f);
            PreRaidBackScale = Bind(Character, nameof(PreRaidBackScale), 1f);
            PreRaidNextXOffset = Bind(Character, nameof(PreRaidNextXOffset), 0f);
            PreRaidNextYOffset = Bind(Character, nameof(PreRaidNextYOffset), 0f);
            PreRaidNextScale = Bind(Character, nameof(PreRaidNextScale), 1f);
            PreRaidPmcModelXOffset = Bind(Character, nameof(PreRaidPmcModelXOffset), 0f);
            PreRaidPmcModelYOffset = Bind(Character, nameof(PreRaidPmcModelYOffset), 0f);
            PreRaidPmcModelZOffset = Bind(Character, nameof(PreRaidPmcModelZOffset), 0f);
            PreRaidPmcModelPitch = Bind(Character, nameof(PreRaidPmcModelPitch), 0f);
            PreRaidPmcModelYaw = Bind(Character, nameof(PreRaidPmcModelYaw), 0f);
            PreRaidPmcModelRoll = Bind(Character, nameof(PreRaidPmcModelRoll), 0f);
            PreRaidPmcModelScale = Bind(Character, nameof(PreRaidPmcModelScale), 1f);
            PreRaidScavModelXOffset = Bind(Character, nameof(PreRaidScavModelXOffset), 0f);
            PreRaidScavModelYOffset = Bind(Character, nameof(PreRaidScavModelYOffset), 0f);
            PreRaidScavModelZOffset = Bind(Character, nameof(PreRaidScavModelZOffset), 0f);
            PreRaidScavModelPitch = Bind(Character, nameof(PreRaidScavModelPitch), 0f);
            PreRaidScavModelYaw = Bind(Character, nameof(PreRaidScavModelYaw), 0f);
            PreRaidScavModelRoll = Bind(Character, nameof(PreRaidScavModelRoll), 0f);
            PreRaidScavModelScale = Bind(Character, nameof(PreRaidScavModelScale), 1f);
            // The light defaults live only in these literals. Changing one here affects only
            // configs that have no saved value for that key.
            PreRaidPmcLightXOffset = Bind(Character, nameof(PreRaidPmcLightXOffset), 0f);
            PreRaidPmcLightYOffset = Bind(Character, nameof(PreRaidPmcLightYOffset), 0f);
            PreRaidPmcLightZOffset = Bind(Character, nameof(PreRaidPmcLightZOffset), 0f);
            PreRaidPmcLightPitch = Bind(Character, nameof(PreRaidPmcLightPitch), 0f);
            PreRaidPmcLightYaw = Bind(Character, nameof(PreRaidPmcLightYaw), 0f);
            PreRaidPmcLightRoll = Bind(Character, nameof(PreRaidPmcLightRoll), 0f);
            PreRaidPmcLightIntensity = Bind(Character, nameof(PreRaidPmcLightIntensity), 1f);
            PreRaidPmcLightRange = Bind(Character, nameof(PreRaidPmcLightRange), 1f);
            PreRaidPmcLightSpotAngle = Bind(Character, nameof(PreRaidPmcLightSpotAngle), 0f);
            PreRaidScavLightXOffset = Bind(Character, nameof(PreRaidScavLightXOffset), 0f);
            PreRaidScavLightYOffset = Bind(Character, nameof(PreRaidScavLightYOffset), 0f);
            PreRaidScavLightZOffset = Bind(Character, nameof(PreRaidScavLightZOffset), 0f);
            PreRaidScavLightPitch = Bind(Character, nameof(PreRaidScavLightPitch), 0f);
            PreRaidScavLightYaw = Bind(Character, nameof(PreRaidScavLightYaw), 0f);
            PreRaidScavLightRoll = Bind(Character, nameof(PreRaidScavLightRoll), 0f);
            PreRaidScavLightIntensity = Bind(Character, nameof(PreRaidScavLightIntensity), 1f);
            PreRaidScavLightRange = Bind(Character, nameof(PreRaidScavLightRange), 1f);
            PreRaidScavLightSpotAngle = Bind(Character, nameof(PreRaidScavLightSpotAngle), 0f);
            PreRaidPmcNativeHighlightXOffset = Bind(Character, nameof(PreRaidPmcNativeHighlightXOffset), 0f);
            PreRaidPmcNativeHighlightYOffset = Bind(Character, nameof(PreRaidPmcNativeHighlightYOffset), 0f);
            PreRaidPmcNativeHighlightScale = Bind(Character, nameof(PreRaidPmcNativeHighlightScale), 1f);
            PreRaidScavNativeHighlightXOffset = Bind(Character, nameof(PreRaidScavNativeHighlightXOffset), 0f);
            PreRaidScavNativeHighlightYOffset = Bind(Character, nameof(PreRaidScavNativeHighlightYOffset), 0f);
            PreRaidScavNativeHighlightScale = Bind(Character, nameof(PreRaidScavNativeHighlightScale), 1f);
            // The section switches to Location here. A key bound under the wrong section constant
            // is a separate saved value from the same key under the right one.
            PreRaidLocationTimeXOffset = Bind(Location, nameof(PreRaidLocationTimeXOffset), 0f);
            PreRaidLocationTimeYOffset = Bind(Location, nameof(PreRaidLocationTimeYOffset), 0f);
            PreRaidLocationTimeScale = Bind(Location, nameof(PreRaidLocationTimeScale), 1f);
            PreRaidLocationWeatherXOffset = Bind(Location, nameof(PreRaidLocationWeatherXOffset), 0f);
            PreRaidLocationWeatherYOffset = Bind(Location, nameof(PreRaidLocationWeatherYOffset), 0f);
            PreRaidLocationWeatherScale = Bind(Location, nameof(PreRaidLocationWeatherScale), 1f);
            PreRaidLocationWeatherIconXOffset = Bind(Location, nameof(PreRaidLocationWeatherIconXOffset), 0f);
            PreRaidLocationWeatherIconYOffset = Bind(Location, nameof(PreRaidLocationWeatherIconYOffset), 0f);
            PreRaidLocationWeatherIconScale = Bind(Location, nameof(PreRaidLocationWeatherIconScale), 1f);
            PreRaidLocationInfoXOffset = Bind(Location, nameof(PreRaidLocationInfoXOffset), 0f);
            PreRaidLocationInfoYOffset = Bind(Location, nameof(PreRaidLocationInfoYOffset), 0f);
            PreRaidLocationInfoScale = Bind(Location, nameof(PreRaidLocationInfoScale), 1f);
            PreRaidLocationBackXOffset = Bind(Location, nameof(PreRaidLocationBackXOffset), 0f);
            PreRaidLocationBackYOffset = Bind(Location, nameof(PreRaidLocationBackYOffset), 0f);
            PreRaidLocationBackScale = Bind(Location, nameof(PreRaidLocationBackScale), 1f);
            PreRaidLocationBackButtonXOffset = Bind(Location, nameof(PreRaidLocationBackButtonXOffset), 0f);
            PreRaidLocationBackButtonYOffset = Bind(Location, nameof(PreRaidLocationBackButtonYOffset), 0f);
            PreRaidLocationBackButtonScale = Bind(Location, nameof(PreRaidLocationBackButtonScale), 1f);
            PreRaidLocationNextButtonXOffset = Bind(Location, nameof(PreRaidLocationNextButtonXOffset), 0f);
            PreRaidLocationNextButtonYOffset = Bind(Location, nameof(PreRaidLocationNextButtonYOffset), 0f);
            PreRaidLocationNextButtonScale = Bind(Location, nameof(PreRaidLocationNextButtonScale), 1f);
            PreRaidLocationNextHoverTagXOffset = Bind(Location, nameof(PreRaidLocationNextHoverTagXOffset), 0f);
            PreRaidLocationNextHoverTagYOffset = Bind(Location, nameof(PreRaidLocationNextHoverTagYOffset), 0f);
            // Location model keys include the word Location, so they never clash with the
            // character-screen model keys bound above.
            PreRaidLocationPmcModelXOffset = Bind(Location, nameof(PreRaidLocationPmcModelXOffset), 0f);
            PreRaidLocationPmcModelYOffset = Bind(Location, nameof(PreRaidLocationPmcModelYOffset), 0f);
            PreRaidLocationPmcModelZOffset = Bind(Location, nameof(PreRaidLocationPmcModelZOffset), 0f);
            PreRaidLocationPmcModelPitch = Bind(Location, nameof(PreRaidLocationPmcModelPitch), 0f);
            PreRaidLocationPmcModelYaw = Bind(Location, nameof(PreRaidLocationPmcModelYaw), 0f);
            PreRaidLocationPmcModelRoll = Bind(Location, nameof(PreRaidLocationPmcModelRoll), 0f);
            PreRaidLocationPmcModelScale = Bind(Location, nameof(PreRaidLocationPmcModelScale), 1f);
            PreRaidLocationScavModelXOffset = Bind(Location, nameof(PreRaidLocationScavModelXOffset), 0f);
            PreRaidLocationScavModelYOffset = Bind(Location, nameof(PreRaidLocationScavModelYOffset), 0f);
            PreRaidLocationScavModelZOffset = Bind(Location, nameof(PreRaidLocationScavModelZOffset), 0f);
            PreRaidLocationScavModelPitch = Bind(Location, nameof(PreRaidLocationScavModelPitch), 0f);
            PreRaidLocationScavModelYaw = Bind(Location, nameof(PreRaidLocationScavModelYaw), 0f);
            PreRaidLocationScavModelRoll = Bind(Location, nameof(PreRaidLocationScavModelRoll), 0f);
            PreRaidLocationScavModelScale = Bind(Location, nameof(PreRaidLocationScavModelScale), 1f);

            // Binds four entries per known label, each keyed as the member name, a space, then the
            // label; for TERMINAL that gives "PreRaidLocationPointVisible TERMINAL". The TERMINAL
            // test is an ordinal, case-sensitive comparison, unlike the dictionaries, so only that
            // exact spelling starts hidden. The indexer writes mean a repeated label, including
            // one that differs only in case, overwrites its dictionary slot instead of throwing.
            foreach (string label in PreRaidLocationSelectionView.KnownLocationLabels)
            {
                // TERMINAL's point is hidden by default, as the view's own fallback.
                PreRaidLocationPointVisible[label] = Bind(Location, $"{nameof(PreRaidLocationPointVisible)} {label}", label != "TERMINAL");
                // Offsets start at 0 and the scale two lines below at 1, the same defaults as the
                // fixed triples.
                PreRaidLocationPointXOffset[label] = Bind(Location, $"{nameof(PreRaidLocationPointXOffset)} {label}", 0f);
                PreRaidLocationPointYOffset[label] = Bind(Location, $"{nameof(PreRaidLocationPointYOffset)} {label}", 0f);
                PreRaidLocationPointScale[label] = Bind(Location, $"{nameof(PreRaidLocationPointScale)} {label}", 1f);
            }
        }

        /// <summary>
        /// Generic so bool and float entries share one path. T is inferred from the default value,
        /// which fixes the entry's type.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            // The description is picked by runtime type: only bool defaults get the on/off text,
            // and any other type gets the layout text. For example, Bind(Location, key, 0f) is a
            // float, so it gets the layout text.
            string description = defaultValue is bool
                ? "Turns this part of the restyled pre-raid screen on or off."
                : "Layout offset (UI units or degrees) or multiplier; applied live.";
            // Returns the library's entry as is. In BepInEx, a value already saved under this
            // section and key takes precedence over defaultValue.
            return _config.Bind(section, key, defaultValue, description);
        }
    }
}
