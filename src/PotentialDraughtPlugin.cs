/*
 * Adds a drinkable draught whose status effect, while it lasts, raises the success chance, lowers
 * the break chance and shortens the duration of upgrades at an upgrader crafting station, plus an
 * admin draught that forces success and can add several levels at once. Awake binds config, adds
 * one Jotunn RPC, console commands, both status effects and every Harmony patch, and the items are
 * built once vanilla prefabs exist. A server-checked message channel carries admin-potion
 * permission, a shared upgrade cap and a purge of admin potions. Other patches track real item
 * quality in a static table and ZDO keys and colour equipment, dropped items and icons by it.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PotentialDraught
{
    /// <summary>
    /// The compatibility attribute requires every connected client to run this mod at a matching
    /// patch version, which the custom messages below depend on, since both ends must agree on the
    /// byte layout of each package.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
                          VersionStrictness.Patch)]
    public sealed class PotentialDraughtPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid also names the Harmony instance, so the UnpatchSelf call in OnDestroy removes
        /// only the patches made under this ID.
        /// </summary>
        public const string PluginGuid    = "com.forgepotential.potentialdraught";
        public const string PluginName    = "Potential Draught";
        public const string PluginVersion = "1.3.10";

        /// <summary>
        /// Fixed values written into the upgrader resource's shared data for a single crafting call
        /// while the normal effect is active: 0.75 success and 0.10 break. The 0.75 value is also
        /// reused as the uniform scale of cloned fallback particles in CreateNativeFogGlow.
        /// </summary>
        internal const float  PotionSuccessChance = 0.75f;
        internal const float  PotionBreakChance   = 0.10f;
        /// <summary>
        /// Five minutes, 300 seconds, used as the time to live of both status effects.
        /// </summary>
        internal const float  PotionDurationSeconds = 5.0f * 60.0f;
        /// <summary>
        /// Used by MaximumItemQuality when the config entry is not yet bound; the config entry
        /// itself also defaults to this value.
        /// </summary>
        internal const int    DefaultForgeMaxQuality = 25;
        /// <summary>
        /// Prefab names; the admin item name is also how IsAdminPotionItem and the routed purge
        /// handler recognise admin potions in an inventory.
        /// </summary>
        internal const string ItemPrefabName     = "PotionPotentialDraught";
        internal const string StatusEffectPrefabName = "SE_PotentialDraught";
        internal const string AdminItemPrefabName = "PotionPotentialDraughtAdmin";
        internal const string AdminStatusEffectPrefabName = "SE_PotentialDraughtAdmin";
        private Harmony _harmony;
        private Sprite _icon;
        /// <summary>
        /// Templates filled by CacheNativeGlowTemplate and reused by every glow; the shader is
        /// looked up once and kept by GetSurfaceGlowShader.
        /// </summary>
        private static Shader _surfaceGlowShader;
        private static ParticleIntensityScaler _nativeGlowTemplate;
        private static GameObject _frostnerFogContainerTemplate;
        private static GameObject _shieldParticleTemplate;
        private static GameObject _fistParticleTemplate;
        /// <summary>
        /// Name prefix of the overlay objects that EnsureSurfaceGlowOverlay creates; the bounds and
        /// emission passes skip renderers whose object name starts with it, so overlays never feed
        /// back into their own size or colour.
        /// </summary>
        internal const string SurfaceGlowPrefix = "PotentialDraught_SurfaceGlow_";
        private const string ArmorElectricPrefix = "PotentialDraught_ArmorElectric_";
        private const string FistFogName = "PotentialDraught_FistFog";
        /// <summary>
        /// Custom ZDO keys that only the owner of a VisEquipment writes, so other clients can
        /// recover real qualities that the prefab data would otherwise hide. The shoulder slot has
        /// no key here; its quality is read from the vanilla shoulder-quality ZDO field instead.
        /// </summary>
        private const string ChestQualityZdoKey   = "PotentialDraught_ChestQuality";
        private const string LegQualityZdoKey     = "PotentialDraught_LegQuality";
        private const string HelmetQualityZdoKey  = "PotentialDraught_HelmetQuality";
        private const string UtilityQualityZdoKey = "PotentialDraught_UtilityQuality";
        private const string LeftHandQualityZdoKey  = "PotentialDraught_LeftHandQuality";
        private const string RightHandQualityZdoKey = "PotentialDraught_RightHandQuality";
        private const string LeftBackQualityZdoKey  = "PotentialDraught_LeftBackQuality";
        private const string RightBackQualityZdoKey = "PotentialDraught_RightBackQuality";
        /// <summary>
        /// Last recorded hash and quality of each armor slot for one VisEquipment, written by
        /// RecordArmorQualities and read by IsArmorVisual, ResolveArmorQuality and
        /// ApplyAnchoredArmorElectricity; a hash of 0 means the slot was empty when recorded.
        /// </summary>
        private sealed class ArmorQualityState
        {
            internal int ChestHash;
            internal int ChestQuality;
            internal int LegHash;
            internal int LegQuality;
            internal int HelmetHash;
            internal int HelmetQuality;
            internal int ShoulderHash;
            internal int ShoulderQuality;
            internal int UtilityHash;
            internal int UtilityQuality;
        }

        /// <summary>
        /// Selects how ApplyPotentialGlow treats a visual: for both Shield and Fist the native
        /// particles are stopped and hidden instead of any glow being added.
        /// </summary>
        private enum FallbackParticleKind
        {
            None = 0,
            Shield = 1,
            Fist = 2
        }

        /// <summary>
        /// Private game members looked up once when the type initialises. Every use goes through a
        /// null check, so a lookup that finds nothing turns the matching feature into a no-op
        /// rather than throwing.
        /// </summary>
        private static readonly FieldInfo VisEquipmentNetViewField =
            AccessTools.Field(typeof(VisEquipment), "m_nview");
        private static readonly FieldInfo VisEquipmentBodyModelField =
            AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
        private static readonly FieldInfo VisEquipmentBoneMapField =
            AccessTools.Field(typeof(VisEquipment), "m_boneMap");
        private static readonly FieldInfo ZNetPeerSocketField =
            AccessTools.Field(typeof(ZNetPeer), "m_socket");
        private static readonly FieldInfo PlayFabSocketPlatformUserIdField =
            AccessTools.Field(typeof(ZPlayFabSocket), "m_platformPlayerId");
        private static readonly FieldInfo ZdoObjectsByIdField =
            AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly MethodInfo ContainerSaveMethod =
            AccessTools.Method(typeof(Container), "Save");
        private static readonly FieldInfo InventoryElementButtonField =
            AccessTools.Field(typeof(InventoryElement), "m_button");
        private static readonly FieldInfo HotkeyElementsField =
            AccessTools.Field(typeof(HotkeyBar), "m_elements");
        private static readonly FieldInfo HotkeyItemsField =
            AccessTools.Field(typeof(HotkeyBar), "m_items");
        /// <summary>
        /// Nested element type of the hotkey bar; its m_go field holds the slot GameObject that
        /// receives the icon glow component.
        /// </summary>
        private static readonly Type HotkeyElementDataType =
            AccessTools.Inner(typeof(HotkeyBar), "ElementData");
        private static readonly FieldInfo HotkeyElementObjectField =
            AccessTools.Field(HotkeyElementDataType, "m_go");
        private static readonly MethodInfo ParticleApplyIntensityMethod =
            AccessTools.Method(typeof(ParticleIntensityScaler), "ApplyIntensity");
        /// <summary>
        /// Static per-humanoid quality table shared by every patch in this class; entries of
        /// destroyed equipment are pruned only when a new key is added.
        /// </summary>
        private static readonly Dictionary<VisEquipment, ArmorQualityState>
            ArmorQualities = new Dictionary<VisEquipment, ArmorQualityState>();
        /// <summary>
        /// Names for the routed RPC path registered by RegisterAdminPotionRpcs; the console
        /// commands themselves send over the Jotunn RPC instead.
        /// </summary>
        private const string RequestAdminPotionPurgeRpc = "PotentialDraught_RequestAdminPotionPurge";
        private const string ExecuteAdminPotionPurgeRpc = "PotentialDraught_ExecuteAdminPotionPurge";
        private const string RequestAdminPotionPermissionRpc =
            "PotentialDraught_RequestAdminPotionPermission";
        private const string SetAdminPotionPermissionRpc =
            "PotentialDraught_SetAdminPotionPermission";
        private const string SyncAdminPotionPermissionRpc =
            "PotentialDraught_SyncAdminPotionPermission";
        private const string AdminPotionCommandResultRpc =
            "PotentialDraught_AdminPotionCommandResult";
        /// <summary>
        /// Type byte that starts every package on the Jotunn RPC. Types 1, 2, 5 and 7 travel client
        /// to server and 3, 4, 6 and 8 travel server to clients. The fields after the byte must be
        /// read in exactly the order written, for example type 2 carries a long player ID, then a
        /// string name, then a bool.
        /// </summary>
        private const byte AdminPotionRequestPermissionMessage = 1;
        private const byte AdminPotionSetPermissionMessage = 2;
        private const byte AdminPotionSyncPermissionMessage = 3;
        private const byte AdminPotionCommandResultMessage = 4;
        private const byte SetMaximumItemQualityMessage = 5;
        private const byte SyncMaximumItemQualityMessage = 6;
        private const byte RequestAdminPotionPurgeMessage = 7;
        private const byte ExecuteAdminPotionPurgeMessage = 8;
        /// <summary>
        /// Allow list held on the server and compared case-insensitively; it is loaded from and
        /// saved to the pipe-separated config entry.
        /// </summary>
        private static readonly HashSet<string> AllowedAdminPotionPlayerIdentities =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The one Jotunn RPC that carries all eight message types; assigned in Awake before any
        /// command can send.
        /// </summary>
        private static CustomRPC _adminPotionPermissionRpc;
        /// <summary>
        /// The routed RPC instance already registered, so RegisterAdminPotionRpcs registers
        /// handlers once per instance and again when a new instance appears in a later session.
        /// </summary>
        private static ZRoutedRpc _registeredAdminPotionRpcInstance;
        private static ConfigEntry<string> _allowedAdminPotionPlayerIdentitiesConfig;
        private static ConfigEntry<int> _maximumItemQualityConfig;
        /// <summary>
        /// Upgrade cap received from the server; stays 0 until a sync arrives, and while it is 0
        /// MaximumItemQuality falls back to the local config.
        /// </summary>
        private static int _synchronizedMaximumItemQuality;
        /// <summary>
        /// This client's last-known permission to drink admin potions; reset to false on spawn and
        /// set only by a server sync or, on the host, directly by SendAdminPotionPermissionSync.
        /// </summary>
        private static bool _localAdminPotionUseAllowed;
        private static readonly MethodInfo RoutedRpcGetServerPeerIdMethod =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        internal static PotentialDraughtPlugin Instance { get; private set; }
        internal static CustomStatusEffect PotentialStatusEffect { get; private set; }
        internal static CustomStatusEffect AdminPotentialStatusEffect { get; private set; }
        /// <summary>
        /// Levels the next admin-potion upgrade adds. Together with AdminLevelOverrideArmed it is
        /// set by potentiallevels and reset to 1 and false by the crafting patch once an upgrade
        /// consumed the override.
        /// </summary>
        internal static int PendingAdminUpgradeLevels { get; set; } = 1;
        internal static bool AdminLevelOverrideArmed { get; set; }
        /// <summary>
        /// Resolves the upgrade cap. A connected client that has received a positive synced value
        /// uses it; the server, single player, or a client before sync uses its config value
        /// clamped to at least 1, or 25 if config is unbound. For example a client with config 40
        /// but a synced 30 uses 30, while a server with config 0 uses 1.
        /// </summary>
        public static int MaximumItemQuality
        {
            get
            {
                if (ZNet.instance != null && !ZNet.instance.IsServer() &&
                    _synchronizedMaximumItemQuality > 0)
                {
                    return _synchronizedMaximumItemQuality;
                }

                return Mathf.Max(1, _maximumItemQualityConfig?.Value ??
                    DefaultForgeMaxQuality);
            }
        }

        /// <summary>
        /// Order matters: config entries are bound before LoadAllowedAdminPotionPlayerIdentities
        /// reads them, and status effects are registered before RegisterPotion, which runs later
        /// and hands them to the items as consume effects.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _allowedAdminPotionPlayerIdentitiesConfig = Config.Bind(
                "Admin Potion",
                "AllowedPlayerIdentities",
                string.Empty,
                "Pipe-separated stable network identities permitted to " +
                "consume the admin potion. Manage this with allowadminpotion and disableadminpotion.");
            _maximumItemQualityConfig = Config.Bind(
                "Forge",
                "MaximumItemQuality",
                DefaultForgeMaxQuality,
                "Maximum item quality permitted by normal Forge of Potential " +
                "upgrades. Change this with maximumitemquality.");
            // Fill the allow list now; only the server consults it when answering permission
            // requests.
            LoadAllowedAdminPotionPlayerIdentities();
            // One RPC with a server handler and a client handler; the first byte of each package
            // selects the message.
            _adminPotionPermissionRpc = NetworkManager.Instance.AddRPC(
                "AdminPotionPermission",
                AdminPotionPermissionServerReceive,
                AdminPotionPermissionClientReceive);
            AddLocalization();
            RegisterStatusEffect();
            CommandManager.Instance.AddConsoleCommand(
                new PotentialLevelsCommand());
            CommandManager.Instance.AddConsoleCommand(
                new PurgeAdminPotionsCommand());
            CommandManager.Instance.AddConsoleCommand(
                new AllowAdminPotionCommand());
            CommandManager.Instance.AddConsoleCommand(
                new DisableAdminPotionCommand());
            CommandManager.Instance.AddConsoleCommand(
                new MaximumItemQualityCommand());
            // Items are cloned from a vanilla prefab, so they can only be built once vanilla
            // prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPotion;
            _harmony = new Harmony(PluginGuid);
            // Applies every nested class marked with HarmonyPatch in this assembly, including
            // those declared inside this class.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. " +
                $"Fixed chances: {PotionSuccessChance:P0} success, " +
                $"{PotionBreakChance:P0} break; duration: " +
                $"{PotionDurationSeconds:0}s.");
        }

        private void OnDestroy()
        {
            // Removes only the patches applied under this plugin's Harmony ID.
            _harmony?.UnpatchSelf();
        }

        private void AddLocalization()
        {
            // Tokens are added for English only; the $ keys used by both items and both status
            // effects resolve through this table.
            var localization = LocalizationManager.Instance.GetLocalization();
            string language = "English";
            var text = new Dictionary<string, string>
            {
                {"item_potentialdraught", "Draught of Tempered Potential"},
                {"item_potentialdraught_description", "A volatile golden draught that steadies the Forge of Potential without silencing its danger."},
                {"se_potentialdraught", "Tempered Potential"},
                {"se_potentialdraught_tooltip", "Improves the Forge of Potential refinement chance while active. Failure can still destroy the item."},
                {"se_potentialdraught_start", "The threads of possibility burn brighter."},
                {"se_potentialdraught_stop", "The golden certainty fades."},
                {"item_potentialdraught_admin", "Draught of Absolute Potential [Admin]"},
                {"item_potentialdraught_admin_description", "An admin-only draught of absolute certainty. Spawn ID: PotionPotentialDraughtAdmin"},
                {"se_potentialdraught_admin", "Absolute Potential"},
                {"se_potentialdraught_admin_tooltip", "Forge of Potential attempts always succeed and complete almost instantly."},
                {"se_potentialdraught_admin_start", "Every possible path becomes one."},
                {"se_potentialdraught_admin_stop", "Absolute certainty releases its hold."}
            };
            localization.AddTranslation(ref language, text);
        }

        /// <summary>
        /// Builds both status effects from fresh ScriptableObjects. They share the icon and the 300
        /// s duration but differ in name, category and icon flashing. HasPotionEffect and
        /// HasAdminPotionEffect look them up by the hash of their names, so those names must stay
        /// distinct. A failed registration throws, which aborts Awake before the items are
        /// scheduled.
        /// </summary>
        private void RegisterStatusEffect()
        {
            // Loaded here so both status effects and, later, both items use the same sprite.
            _icon = LoadEmbeddedIcon();
            var statusEffect = ScriptableObject.CreateInstance<StatusEffect>();
            statusEffect.name = StatusEffectPrefabName;
            statusEffect.m_name = "$se_potentialdraught";
            statusEffect.m_tooltip = "$se_potentialdraught_tooltip";
            statusEffect.m_icon = _icon;
            statusEffect.m_category = "potion";
            statusEffect.m_ttl = PotionDurationSeconds;
            statusEffect.m_startMessageType = MessageHud.MessageType.Center;
            statusEffect.m_startMessage = "$se_potentialdraught_start";
            statusEffect.m_stopMessageType = MessageHud.MessageType.Center;
            statusEffect.m_stopMessage = "$se_potentialdraught_stop";
            statusEffect.m_cooldownIcon = false;
            statusEffect.m_flashIcon = false;
            statusEffect.m_effectsOnlyOnPlayer = true;
            PotentialStatusEffect = new CustomStatusEffect(statusEffect, fixReference: false);
            if (!ItemManager.Instance.AddStatusEffect(PotentialStatusEffect))
                throw new InvalidOperationException("Could not register the Potential Draught status effect.");

            var adminEffect = ScriptableObject.CreateInstance<StatusEffect>();
            adminEffect.name = AdminStatusEffectPrefabName;
            adminEffect.m_name = "$se_potentialdraught_admin";
            adminEffect.m_tooltip = "$se_potentialdraught_admin_tooltip";
            adminEffect.m_icon = _icon;
            adminEffect.m_category = "potential_admin_potion";
            adminEffect.m_ttl = PotionDurationSeconds;
            adminEffect.m_startMessageType = MessageHud.MessageType.Center;
            adminEffect.m_startMessage = "$se_potentialdraught_admin_start";
            adminEffect.m_stopMessageType = MessageHud.MessageType.Center;
            adminEffect.m_stopMessage = "$se_potentialdraught_admin_stop";
            adminEffect.m_cooldownIcon = false;
            // Only the admin effect flashes its icon.
            adminEffect.m_flashIcon = true;
            adminEffect.m_effectsOnlyOnPlayer = true;
            AdminPotentialStatusEffect = new CustomStatusEffect(adminEffect, fixReference: false);
            if (!ItemManager.Instance.AddStatusEffect(AdminPotentialStatusEffect))
                throw new InvalidOperationException("Could not register the admin Potential Draught status effect.");
        }

        /// <summary>
        /// Unsubscribes first so later firings of the event do not register the items twice. It
        /// also registers routed RPCs and caches particle templates at this point; if ZRoutedRpc
        /// has no instance yet that registration is skipped, and the purge command retries it.
        /// </summary>
        private void RegisterPotion()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPotion;
            RegisterAdminPotionRpcs();
            CacheNativeGlowTemplate();

            // Brewed at the cauldron at station level 3 from 10 Honey, 5 Bloodbag, 5 DragonTear
            // and 5 GreydwarfEye, yielding one draught per craft.
            var config = new ItemConfig
            {
                Name = "$item_potentialdraught",
                Description = "$item_potentialdraught_description",
                Amount = 1,
                CraftingStation = "piece_cauldron",
                MinStationLevel = 3,
                Requirements = new[] {
                    new RequirementConfig("Honey", 10, 0, true),
                    new RequirementConfig("Bloodbag", 5, 0, true),
                    new RequirementConfig("DragonTear", 5, 0, true),
                    new RequirementConfig("GreydwarfEye", 5, 0, true)
                }
            };
            // Cloned from the frost-resist mead prefab; its shared data is then overwritten so the
            // clone shows this item's name, description, icon and consume effect and stacks to 10.
            var custom = new CustomItem(ItemPrefabName, "MeadFrostResist", config);
            custom.ItemDrop.m_itemData.m_shared.m_name = "$item_potentialdraught";
            custom.ItemDrop.m_itemData.m_shared.m_description = "$item_potentialdraught_description";
            custom.ItemDrop.m_itemData.m_shared.m_icons = new[] { _icon };
            custom.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = PotentialStatusEffect.StatusEffect;
            custom.ItemDrop.m_itemData.m_shared.m_maxStackSize = 10;
            if (!ItemManager.Instance.AddItem(custom))
                throw new InvalidOperationException("Could not register the Potential Draught item.");

            // The admin draught is built without an ItemConfig, so no recipe is added; it stacks
            // to 10 and applies the admin effect when drunk.
            var adminCustom = new CustomItem(AdminItemPrefabName, "MeadFrostResist");
            adminCustom.ItemDrop.m_itemData.m_shared.m_name = "$item_potentialdraught_admin";
            adminCustom.ItemDrop.m_itemData.m_shared.m_description = "$item_potentialdraught_admin_description";
            adminCustom.ItemDrop.m_itemData.m_shared.m_icons = new[] { _icon };
            adminCustom.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = AdminPotentialStatusEffect.StatusEffect;
            adminCustom.ItemDrop.m_itemData.m_shared.m_maxStackSize = 10;
            if (!ItemManager.Instance.AddItem(adminCustom))
                throw new InvalidOperationException("Could not register the admin Potential Draught item.");
        }

        /// <summary>
        /// Fills the particle templates from item prefabs. Shield and fist templates come from the
        /// first of the three named prefabs that holds particles. For the general template, the
        /// Frostner prefab's attach child is used whole when it holds a particle system; otherwise
        /// the first particle scaler with a particle child is taken, first from Frostner and then
        /// from every item. If nothing qualifies, glows fall back to material emission.
        /// </summary>
        private static void CacheNativeGlowTemplate()
        {
            // Before ObjectDB has its item list nothing can be found; CreateNativeFogGlow calls
            // this again while both general templates are still null.
            if (ObjectDB.instance?.m_items == null) return;
            _shieldParticleTemplate = FindItemParticleTemplate(
                "FistGold_FrostFire", "FistGold_BloodLightning", "FistGold");
            _fistParticleTemplate = FindItemParticleTemplate(
                "FistGold_FrostFire", "FistGold_BloodLightning", "FistGold");
            GameObject frostner = ObjectDB.instance.GetItemPrefab("Frostner");
            if (frostner != null)
            {
                Transform attach = frostner.transform.Find("attach");
                if (attach != null &&
                    attach.GetComponentInChildren<ParticleSystem>(true) != null)
                {
                    _frostnerFogContainerTemplate = attach.gameObject;
                    _nativeGlowTemplate =
                        attach.GetComponentInChildren<ParticleIntensityScaler>(true);
                    Instance.Logger.LogInfo(
                        "Using Frostner attach particles directly " +
                        $"({attach.GetComponentsInChildren<ParticleSystem>(true).Length} systems).");
                    return;
                }
            }

            // TryCacheGlowTemplate returns false on a null prefab, so this line is safe when
            // Frostner is missing.
            if (TryCacheGlowTemplate(frostner, "Frostner")) return;
            foreach (GameObject candidate in ObjectDB.instance.m_items)
            {
                if (TryCacheGlowTemplate(candidate, candidate?.name)) return;
            }

            Instance.Logger.LogWarning(
                "No native potential glow template was found; material emission will be used as a fallback.");
        }

        /// <summary>
        /// Tries the names in order and skips missing prefabs. For each, the attach child is
        /// returned when it holds particles, otherwise the GameObject of its first particle scaler
        /// that has a particle child; null when no name matches either way.
        /// </summary>
        private static GameObject FindItemParticleTemplate(params string[] prefabNames)
        {
            foreach (string prefabName in prefabNames)
            {
                GameObject item = ObjectDB.instance?.GetItemPrefab(prefabName);
                if (item == null) continue;
                Transform attach = item.transform.Find("attach");
                if (attach != null &&
                    attach.GetComponentInChildren<ParticleSystem>(true) != null)
                {
                    Instance.Logger.LogInfo(
                        $"Using '{prefabName}' attach particles as a specialized fallback.");
                    return attach.gameObject;
                }

                ParticleIntensityScaler scaler =
                    item.GetComponentInChildren<ParticleIntensityScaler>(true);
                if (scaler != null &&
                    scaler.GetComponentInChildren<ParticleSystem>(true) != null)
                {
                    Instance.Logger.LogInfo(
                        $"Using '{prefabName}' particle scaler as a specialized fallback.");
                    return scaler.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes the first particle scaler under the prefab, inactive ones included, that has a
        /// particle system on itself or a child, and stores it as the general template; false when
        /// there is none.
        /// </summary>
        private static bool TryCacheGlowTemplate(GameObject itemPrefab, string sourceName)
        {
            if (itemPrefab == null) return false;
            foreach (ParticleIntensityScaler scaler in itemPrefab.GetComponentsInChildren<ParticleIntensityScaler>(true))
            {
                if (scaler.GetComponentInChildren<ParticleSystem>(true) == null) continue;
                _nativeGlowTemplate = scaler;
                Instance.Logger.LogInfo(
                    $"Using Frostner-style fog container '{scaler.name}' from '{sourceName}'.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clones a particle template under a new child of the visual and centres it on the
        /// visual's mesh bounds. The template is preferredTemplate, then the Frostner attach
        /// object, then the cached scaler's object. Returns false, leaving nothing behind, when no
        /// template exists, no bounds are found, or the clone holds no particle system.
        /// </summary>
        private static bool CreateNativeFogGlow(GameObject visual, int quality,
            Bounds? forcedBounds = null, string glowObjectName = "PotentialDraught_FogGlow",
            GameObject preferredTemplate = null)
        {
            if (_frostnerFogContainerTemplate == null && _nativeGlowTemplate == null)
            {
                CacheNativeGlowTemplate();
            }
            GameObject template = preferredTemplate ?? _frostnerFogContainerTemplate ??
                (_nativeGlowTemplate == null ? null : _nativeGlowTemplate.gameObject);
            if (template == null)
            {
                return false;
            }

            // The holder cancels the visual's world scale so the fog keeps its native size on
            // scaled models; each axis is 1 / |scale| clamped to 0.05..20. Lossy scale 2 gives
            // 0.5, a near-zero scale hits the 0.0001 floor and clamps to 20, and scale 100 gives
            // 0.01, clamped to 0.05.
            GameObject glow = new GameObject(glowObjectName);
            glow.transform.SetParent(visual.transform, false);
            Vector3 scale = visual.transform.lossyScale;
            glow.transform.localScale = new Vector3(
                Mathf.Clamp(1f / Mathf.Max(0.0001f, Mathf.Abs(scale.x)), 0.05f, 20f),
                Mathf.Clamp(1f / Mathf.Max(0.0001f, Mathf.Abs(scale.y)), 0.05f, 20f),
                Mathf.Clamp(1f / Mathf.Max(0.0001f, Mathf.Abs(scale.z)), 0.05f, 20f));
            Bounds localBounds;
            // Callers may pass bounds already in the visual's local space; otherwise they are
            // measured from its renderers.
            if (forcedBounds.HasValue)
            {
                localBounds = forcedBounds.Value;
            }
            else if (!TryGetLocalEquipmentBounds(visual, out localBounds))
            {
                Object.Destroy(glow);
                return false;
            }
            // The holder is a child of the visual with identity rotation and the bounds are in the
            // visual's space, so this places the holder on the centre of the item's mesh.
            glow.transform.localPosition = localBounds.center;

            GameObject fog = Object.Instantiate(template, glow.transform, false);
            fog.name = "PotentialFallbackParticles";
            fog.transform.localPosition = Vector3.zero;
            fog.transform.localRotation = Quaternion.identity;
            fog.transform.localScale = Vector3.one;

            // Only particle renderers stay visible; meshes, colliders and lights copied from the
            // source item are switched off so the clone shows nothing but its particles.
            foreach (Renderer renderer in fog.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is ParticleSystemRenderer)) renderer.enabled = false;
            }
            foreach (Collider collider in fog.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (Light light in fog.GetComponentsInChildren<Light>(true))
                light.enabled = false;

            ParticleSystem[] systems = fog.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0)
            {
                Object.Destroy(glow);
                return false;
            }

            // Collects each emitter's shape position in fog space, seeding the bounds from the
            // first system so an empty Bounds does not pull the centre toward the origin.
            ParticleSystem.ShapeModule firstShape = systems[0].shape;
            Vector3 sourcePosition = systems[0].transform.TransformPoint(
                firstShape.enabled ? firstShape.position : Vector3.zero);
            Bounds particleBounds = new Bounds(fog.transform.InverseTransformPoint(sourcePosition), Vector3.zero);
            for (int i = 1; i < systems.Length; i++)
            {
                ParticleSystem.ShapeModule shape = systems[i].shape;
                Vector3 position = systems[i].transform.TransformPoint(
                    shape.enabled ? shape.position : Vector3.zero);
                particleBounds.Encapsulate(fog.transform.InverseTransformPoint(position));
            }

            // Shrinks the clone to 0.75 and shifts it so the emitters' centre lands on the holder.
            // An emitter centre of (0.2, 0, 0), for example, gives an offset of (-0.15, 0, 0).
            Vector3 fogScale = Vector3.one * PotionSuccessChance;
            fog.transform.localScale = fogScale;
            Vector3 fogOffset = -Vector3.Scale(particleBounds.center, fogScale);
            fog.transform.localPosition = fogOffset;

            // Keep all native simulation modules, dimensions, renderers, and colours.
            // Only the global emission value is scaled by this fallback's script.
            ParticleIntensityScaler fallbackScaler =
                fog.GetComponentInChildren<ParticleIntensityScaler>(true);
            // Every other script from the template, including any other scaler, is disabled so
            // none of them alters the clone afterward.
            foreach (MonoBehaviour behaviour in fog.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != fallbackScaler) behaviour.enabled = false;
            }
            fog.SetActive(true);
            // The scaler caches its original values, takes the quality, drops to 80% intensity and
            // applies once through reflection, then is disabled so its own updates stop and the
            // result stays fixed.
            if (fallbackScaler != null)
            {
                fallbackScaler.CacheOriginalValues();
                fallbackScaler.SetQuality(quality);
                fallbackScaler.intensity *= 0.8f;
                ParticleApplyIntensityMethod?.Invoke(fallbackScaler, null);
                fallbackScaler.enabled = false;
            }

            // Each system is activated, cleared and restarted so particles copied along with the
            // template do not show.
            foreach (ParticleSystem system in systems)
            {
                system.gameObject.SetActive(true);
                system.Clear(true);
                system.Play(true);
            }
            Instance.Logger.LogDebug(
                $"Attached vanilla fallback particles from '{template.name}' to '{visual.name}' at 80% native intensity and quality {quality}.");
            return true;
        }

        /// <summary>
        /// Builds bounds in the visual's local space from every mesh renderer's world box by
        /// transforming all eight corners, so a rotated visual is still measured correctly. Returns
        /// false when the visual has no renderer besides particles and overlays.
        /// </summary>
        private static bool TryGetLocalEquipmentBounds(GameObject visual, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;

            // Use the renderers' mesh bounds, skipping particles and glow overlays.
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer ||
                    renderer.gameObject.name.StartsWith(SurfaceGlowPrefix)) continue;

                Bounds worldBounds = renderer.bounds;
                for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 world = worldBounds.center + Vector3.Scale(
                        worldBounds.extents, new Vector3(x, y, z));
                    Vector3 local = visual.transform.InverseTransformPoint(world);
                    // The first corner seeds the bounds so the local origin is never included by
                    // accident.
                    if (!found)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(local);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Colour band by quality: 30 and up pink, 25 to 29 red, 20 to 24 orange, 15 to 19 purple,
        /// 10 to 14 green, below 10 blue. Quality 12, for example, gives (0.12, 1, 0.22).
        /// </summary>
        internal static Color GetPotentialGlowColor(int quality)
        {
            if (quality >= 30) return new Color(1.00f,  0.05f, 0.55f,  1f);
            if (quality >= 25) return new Color(1.00f,  0.04f, 0.04f,  1f);
            if (quality >= 20) return new Color(1.00f,  0.62f, 0.05f,  1f);
            if (quality >= 15) return new Color(0.65f,  0.18f, 1.00f,  1f);
            if (quality >= 10) return new Color(0.12f,  1.00f, 0.22f,  1f);
            return new Color(0.12f, 0.42f, 1.00f, 1f);
        }

        /// <summary>
        /// Adds the icon glow component to a slot only once and reconfigures it on every call,
        /// including quality 0 for empty slots.
        /// </summary>
        private static void ConfigureItemIconGlow(GameObject slot, int quality)
        {
            if (slot == null) return;
            PotentialItemIconGlow glow = slot.GetComponent<PotentialItemIconGlow>();
            if (glow == null) glow = slot.AddComponent<PotentialItemIconGlow>();
            glow.Configure(quality);
        }

        /// <summary>
        /// Looks up the item at each element's grid position and passes its quality to the
        /// element's button object; empty cells pass quality 0.
        /// </summary>
        private static void UpdateInventoryIconGlows(Inventory inventory,
            List<InventoryElement> elements)
        {
            if (inventory == null || elements == null) return;
            foreach (InventoryElement element in elements)
            {
                if (element == null) continue;
                Vector2i position = element.Position;
                ItemDrop.ItemData item = inventory.GetItemAt(position.x, position.y);
                Button button = InventoryElementButtonField?.GetValue(element) as Button;
                ConfigureItemIconGlow(button == null ? null : button.gameObject, item?.m_quality ?? 0);
            }
        }

        /// <summary>
        /// The bar's element and item lists are read by reflection and paired by index; a missing
        /// item list, or one shorter than the elements, gives quality 0 for the remaining slots.
        /// </summary>
        private static void UpdateHotkeyIconGlows(HotkeyBar hotkeyBar)
        {
            IList elements = HotkeyElementsField?.GetValue(hotkeyBar) as IList;
            IList items = HotkeyItemsField?.GetValue(hotkeyBar) as IList;
            if (elements == null) return;
            for (int i = 0; i < elements.Count; i++)
            {
                object element = elements[i];
                GameObject slot = element == null ? null :
                    HotkeyElementObjectField?.GetValue(element) as GameObject;
                ItemDrop.ItemData item = items != null && i < items.Count
                    ? items[i] as ItemDrop.ItemData : null;
                ConfigureItemIconGlow(slot, item?.m_quality ?? 0);
            }
        }

        /// <summary>
        /// Removes any rainbow controller on the visual. Disabling it before Destroy stops it at
        /// once, since Unity completes Destroy only at the end of the frame.
        /// </summary>
        private static void ConfigureRainbowGlow(GameObject visual, int quality,
            bool animateSurface = false)
        {
            if (visual == null) return;
            PotentialRainbowGlowController existing = visual.GetComponent<PotentialRainbowGlowController>();
            if (existing != null)
            {
                existing.enabled = false;
                Object.Destroy(existing);
            }
        }

        /// <summary>
        /// Re-applies intensity on every scaler under the visual through reflection; does nothing
        /// when the visual is null or the method lookup found nothing.
        /// </summary>
        internal static void RefreshRainbowParticleColors(GameObject visual)
        {
            if (visual == null || ParticleApplyIntensityMethod == null) return;
            foreach (ParticleIntensityScaler scaler in
                visual.GetComponentsInChildren<ParticleIntensityScaler>(true))
                ParticleApplyIntensityMethod.Invoke(scaler, null);
        }

        /// <summary>
        /// Picks one glow path for an item visual, tried in this order: below quality 5 nothing is
        /// added; shields and fists have their particles stopped; a visual with a fog child is left
        /// alone; armor gets its native scalers at full level; a visual with particles gets them
        /// set to its quality and played; otherwise a cloned fog is attached, and failing that
        /// material emission or surface overlays are used.
        /// </summary>
        private static void ApplyPotentialGlow(GameObject visual, int quality,
            bool subtleArmorGlow = false,
            FallbackParticleKind fallbackKind = FallbackParticleKind.None)
        {
            if (visual == null) return;
            // Low-quality items only lose any rainbow controller; glow objects left from an
            // earlier higher quality are not removed here.
            if (quality < 5)
            {
                ConfigureRainbowGlow(visual, quality);
                return;
            }

            // The fog holder's default name is how a repeated attach of the same visual is
            // recognised.
            Transform existingFog = visual.transform.Find("PotentialDraught_FogGlow");
            // Shield and fist visuals end with every particle system stopped, cleared and
            // deactivated and any fog destroyed.
            if (fallbackKind == FallbackParticleKind.Shield ||
                fallbackKind == FallbackParticleKind.Fist)
            {
                ConfigureRainbowGlow(visual, 0);
                if (existingFog != null)
                {
                    Object.Destroy(existingFog.gameObject);
                }
                foreach (ParticleSystem system in
                    visual.GetComponentsInChildren<ParticleSystem>(true))
                {
                    system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    system.gameObject.SetActive(false);
                }
                return;
            }
            // A fog already exists, so a second one is not stacked when the visual is refreshed.
            if (existingFog != null)
            {
                ConfigureRainbowGlow(visual, quality);
                return;
            }

            ParticleIntensityScaler[] scalers =
                visual.GetComponentsInChildren<ParticleIntensityScaler>(true);
            // Armor on a body uses its own particles at their maximum level rather than a
            // per-quality shade.
            if (subtleArmorGlow)
            {
                ConfigureRainbowGlow(visual, 0);
                foreach (ParticleIntensityScaler scaler in scalers)
                {
                    scaler.SetQuality(scaler.maxQuality);
                }
                return;
            }

            ParticleSystem[] systems =
                visual.GetComponentsInChildren<ParticleSystem>(true);
            // Native particles exist, so the scalers take the real quality and every system is
            // activated and played.
            if (systems.Length > 0 && fallbackKind == FallbackParticleKind.None)
            {
                foreach (ParticleIntensityScaler scaler in scalers)
                {
                    scaler.SetQuality(quality);
                }

                foreach (ParticleSystem system in systems)
                {
                    system.gameObject.SetActive(true);
                    if (!system.isPlaying) system.Play(true);
                }
                ConfigureRainbowGlow(visual, quality);
                return;
            }

            // Scalers are pushed to their maximum level before a fallback glow is added.
            foreach (ParticleIntensityScaler scaler in scalers)
            {
                scaler.SetQuality(scaler.maxQuality);
            }

            GameObject fallbackTemplate = fallbackKind == FallbackParticleKind.Shield
                ? _shieldParticleTemplate
                : (fallbackKind == FallbackParticleKind.Fist
                    ? _fistParticleTemplate
                    : null);
            if (CreateNativeFogGlow(visual, quality, null, preferredTemplate: fallbackTemplate))
            {
                ConfigureRainbowGlow(visual, quality);
                return;
            }

            // Emission is the band colour at 54% with full alpha; quality 12 gives about (0.065,
            // 0.54, 0.119). Reading renderer.materials gives this renderer its own material
            // instances, so the shared prefab materials are not recoloured.
            Color emission = GetPotentialGlowColor(quality) * 0.54f;
            emission.a = 1f;
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.gameObject.name.StartsWith(SurfaceGlowPrefix)) continue;
                bool materialWasUpdated = false;
                foreach (Material material in renderer.materials)
                {
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", emission);
                        materialWasUpdated = true;
                    }
                    else if (material.HasProperty("_EmissiveColor"))
                    {
                        material.SetColor("_EmissiveColor", emission);
                        materialWasUpdated = true;
                    }
                }
                // A renderer none of whose materials has either emission property gets an additive
                // mesh overlay at alpha 0.28 instead.
                if (!materialWasUpdated)
                {
                    EnsureSurfaceGlowOverlay(renderer, emission, null, "Item", 0.28f);
                }
            }
            ConfigureRainbowGlow(visual, quality, true);
        }

        /// <summary>
        /// Tries three built-in shaders in order and caches the first one found; if none exists it
        /// returns null, and the lookup is repeated on the next call.
        /// </summary>
        private static Shader GetSurfaceGlowShader()
        {
            if (_surfaceGlowShader != null) return _surfaceGlowShader;
            _surfaceGlowShader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (_surfaceGlowShader == null)
            {
                _surfaceGlowShader = Shader.Find("Particles/Standard Unlit");
            }
            if (_surfaceGlowShader == null) _surfaceGlowShader = Shader.Find("Unlit/Transparent");
            return _surfaceGlowShader;
        }

        /// <summary>
        /// Unique per source renderer and slot, such as the prefix plus 'Chest_' plus the
        /// renderer's instance ID, so a later call finds the same overlay by name.
        /// </summary>
        private static string GetSurfaceGlowName(Renderer source, string slot)
        {
            return SurfaceGlowPrefix + slot + "_" + source.GetInstanceID();
        }

        /// <summary>
        /// Makes one overlay material using the given texture or the source's main texture, tinted
        /// with the emission colour and drawn in render queue 3100, after the standard transparent
        /// queue. Returns null when no shader is available.
        /// </summary>
        private static Material CreateSurfaceGlowMaterial(Material sourceMaterial,
            Texture textureOverride, Color emission, float overlayAlpha)
        {
            Shader shader = GetSurfaceGlowShader();
            if (shader == null) return null;

            Material material = new Material(shader)
            {
                name = "PotentialDraught_SurfaceGlowMaterial",
                renderQueue = 3100
            };
            Texture texture = textureOverride;
            if (texture == null && sourceMaterial != null && sourceMaterial.HasProperty("_MainTex"))
                texture = sourceMaterial.GetTexture("_MainTex");
            if (texture != null && material.HasProperty("_MainTex"))
                material.SetTexture("_MainTex", texture);
            Color overlayColor = emission;
            // The alpha sets this additive overlay's brightness.
            overlayColor.a = overlayAlpha;
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", overlayColor);
            if (material.HasProperty("_Color")) material.SetColor("_Color", overlayColor);
            return material;
        }

        /// <summary>
        /// Creates or reuses a sibling of the source renderer that draws the same mesh 0.3% larger
        /// with glow materials. The source must have a parent, since the overlay is a sibling found
        /// by name; a non-skinned source without a mesh on its MeshFilter gets no overlay.
        /// </summary>
        private static void EnsureSurfaceGlowOverlay(Renderer source, Color emission,
            Texture textureOverride, string slot, float overlayAlpha)
        {
            if (source == null || source.transform.parent == null) return;

            string overlayName = GetSurfaceGlowName(source, slot);
            Transform existing = source.transform.parent.Find(overlayName);
            Renderer overlay = existing == null ? null : existing.GetComponent<Renderer>();
            if (overlay == null)
            {
                GameObject overlayObject = new GameObject(overlayName);
                overlayObject.layer = source.gameObject.layer;
                overlayObject.transform.SetParent(source.transform.parent, false);
                overlayObject.transform.localPosition = source.transform.localPosition;
                overlayObject.transform.localRotation = source.transform.localRotation;
                overlayObject.transform.localScale = source.transform.localScale * 1.003f;

                // A skinned overlay shares the source's mesh, bones and root bone so it deforms
                // with the body.
                SkinnedMeshRenderer skinnedSource = source as SkinnedMeshRenderer;
                if (skinnedSource != null)
                {
                    SkinnedMeshRenderer skinnedOverlay =
                        overlayObject.AddComponent<SkinnedMeshRenderer>();
                    skinnedOverlay.sharedMesh = skinnedSource.sharedMesh;
                    skinnedOverlay.bones = skinnedSource.bones;
                    skinnedOverlay.rootBone = skinnedSource.rootBone;
                    skinnedOverlay.localBounds = skinnedSource.localBounds;
                    skinnedOverlay.updateWhenOffscreen = skinnedSource.updateWhenOffscreen;
                    overlay = skinnedOverlay;
                }
                else
                {
                    MeshFilter sourceMesh = source.GetComponent<MeshFilter>();
                    if (sourceMesh == null || sourceMesh.sharedMesh == null)
                    {
                        Object.Destroy(overlayObject);
                        return;
                    }
                    overlayObject.AddComponent<MeshFilter>().sharedMesh =
                        sourceMesh.sharedMesh;
                    overlay = overlayObject.AddComponent<MeshRenderer>();
                }
                // Drawn one sorting order above the source so the glow layers on top of it.
                overlay.receiveShadows = false;
                overlay.sortingLayerID = source.sortingLayerID;
                overlay.sortingOrder = source.sortingOrder + 1;
            }

            // Materials are rebuilt on every call, one per source material slot and at least one,
            // so a colour change also reaches a reused overlay.
            Material[] sourceMaterials = source.sharedMaterials;
            int materialCount = Mathf.Max(1, sourceMaterials.Length);
            Material[] overlayMaterials = new Material[materialCount];
            for (int i = 0; i < materialCount; i++)
            {
                Material sourceMaterial = sourceMaterials.Length > i
                    ? sourceMaterials[i] : null;
                overlayMaterials[i] = CreateSurfaceGlowMaterial(
                    sourceMaterial, textureOverride, emission, overlayAlpha);
            }
            overlay.sharedMaterials = overlayMaterials;
            // The overlay's visibility follows the source renderer as it is at the time of the
            // call.
            overlay.enabled = source.enabled;
        }

        /// <summary>
        /// Removes the slot's overlay beside the body model and every arc controller under the
        /// equipment whose object name matches the slot. Either half is skipped when its object is
        /// missing.
        /// </summary>
        private static void RemoveBodyArmorGlow(VisEquipment equipment, string slot)
        {
            SkinnedMeshRenderer body = VisEquipmentBodyModelField?.GetValue(equipment) as
                SkinnedMeshRenderer;
            if (body != null && body.transform.parent != null)
            {
                Transform overlay = body.transform.parent.Find(GetSurfaceGlowName(body, slot));
                if (overlay != null) Object.Destroy(overlay.gameObject);
            }

            if (equipment == null) return;
            foreach (ArmorElectricArcController controller in
                equipment.GetComponentsInChildren<ArmorElectricArcController>(true))
            {
                if (controller.gameObject.name == ArmorElectricPrefix + slot)
                    Object.Destroy(controller.gameObject);
            }
        }

        /// <summary>
        /// Finds an anchor bone in the bone map: first an exact case-insensitive name in list
        /// order, then a name containing one of the fragments, and finally the body model's root
        /// bone. Upper body looks for spine and chest names, lower body for hips and pelvis. With
        /// both 'Spine1' and 'Spine2' present, 'Spine2' wins because it comes first.
        /// </summary>
        private static Transform FindArmorBone(VisEquipment equipment, bool upperBody)
        {
            Dictionary<string, Transform> bones = VisEquipmentBoneMapField?.GetValue(equipment) as
                Dictionary<string, Transform>;
            if (bones == null || bones.Count == 0) return null;

            string[] exact = upperBody
                ? new[] { "Spine2", "UpperChest", "Chest", "Spine1", "Spine" }
                : new[] { "Hips", "Pelvis", "Hip", "Root" };
            foreach (string name in exact)
            {
                foreach (var bone in bones)
                {
                    if (string.Equals(bone.Key, name, StringComparison.OrdinalIgnoreCase))
                        return bone.Value;
                }
            }

            string[] partial = upperBody
                ? new[] { "spine2", "upperchest", "chest", "spine1", "spine" }
                : new[] { "hips", "pelvis", "hip" };
            foreach (string name in partial)
            {
                foreach (var bone in bones)
                {
                    if (bone.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        return bone.Value;
                }
            }

            SkinnedMeshRenderer body = VisEquipmentBodyModelField?.GetValue(equipment)
                as SkinnedMeshRenderer;
            return body == null ? null : body.rootBone;
        }

        /// <summary>
        /// Creates or reuses one arc controller per slot under the visual, optionally moves it to a
        /// world position, and configures it with the band colour and an emitter box sized for the
        /// slot: chest 0.38 x 0.32 x 0.24, legs 0.32 x 0.40 x 0.22, any other slot 0.28 on each
        /// side. Below quality 5 nothing happens.
        /// </summary>
        private static void EnsureArmorElectricEffect(GameObject visual, int quality,
            string slot, Vector3? worldPosition = null)
        {
            if (visual == null || quality < 5) return;
            string controllerName = ArmorElectricPrefix + slot;
            Transform existing = visual.transform.Find(controllerName);
            ArmorElectricArcController controller = existing == null
                ? null : existing.GetComponent<ArmorElectricArcController>();
            if (controller == null)
            {
                GameObject controllerObject = new GameObject(controllerName);
                controllerObject.transform.SetParent(visual.transform, false);
                controllerObject.transform.localPosition = Vector3.zero;
                controller = controllerObject.AddComponent<ArmorElectricArcController>();
            }
            if (worldPosition.HasValue) controller.transform.position =
                worldPosition.Value;
            Vector3 emitterSize = slot == "Chest"
                ? new Vector3(0.38f, 0.32f, 0.24f)
                : (slot == "Legs"
                    ? new Vector3(0.32f, 0.40f, 0.22f)
                    : new Vector3(0.28f, 0.28f, 0.28f));
            controller.Configure(GetPotentialGlowColor(quality), emitterSize);
        }

        /// <summary>
        /// Decides which body slot the item fills, from the tracked table or the ZDO, with chest
        /// winning over legs, cape and utility. Returns false for anything else, a helmet included,
        /// so no body effect applies. For a matched slot the old overlay and arcs are always
        /// removed, and a new arc effect is added only at quality 5 or more and only when a bone is
        /// found.
        /// </summary>
        private static bool ApplyAnchoredArmorElectricity(VisEquipment equipment,
            int itemHash, int quality)
        {
            ZDO zdo = GetEquipmentZdo(equipment);
            ArmorQualityState trackedQualities;
            ArmorQualities.TryGetValue(equipment, out trackedQualities);
            bool chest = (trackedQualities != null &&
                          trackedQualities.ChestHash == itemHash) || (zdo != null &&
                zdo.GetInt(ZDOVars.s_chestItem) == itemHash);
            bool legs = (trackedQualities != null &&
                         trackedQualities.LegHash == itemHash) || (zdo != null &&
                zdo.GetInt(ZDOVars.s_legItem) == itemHash);
            bool cape = (trackedQualities != null &&
                         trackedQualities.ShoulderHash == itemHash) || (zdo != null &&
                zdo.GetInt(ZDOVars.s_shoulderItem) == itemHash);
            bool utility = (trackedQualities != null &&
                            trackedQualities.UtilityHash == itemHash) ||
                (zdo != null && zdo.GetInt(ZDOVars.s_utilityItem) == itemHash);
            if (!chest && !legs && !cape && !utility) return false;

            string slot = chest ? "Chest" : (legs ? "Legs" : (cape ? "Cape" : "Utility"));
            RemoveBodyArmorGlow(equipment, slot);
            if (quality < 5) return true;
            // Legs anchor to the hips; chest, cape and utility anchor to the upper body.
            Transform anchor = FindArmorBone(equipment, !legs);
            if (anchor == null) return true;
            EnsureArmorElectricEffect(anchor.gameObject, quality, slot);
            return true;
        }

        /// <summary>
        /// True when the hash matches any of the five armor slots in the tracked table or in the
        /// equipment's ZDO; a zero hash or null equipment is never armor.
        /// </summary>
        private static bool IsArmorVisual(VisEquipment equipment, int itemHash)
        {
            if (equipment == null || itemHash == 0) return false;
            ArmorQualityState trackedQualities;
            if (ArmorQualities.TryGetValue(equipment, out trackedQualities))
            {
                if (trackedQualities.ChestHash == itemHash ||
                    trackedQualities.LegHash == itemHash ||
                    trackedQualities.HelmetHash == itemHash ||
                    trackedQualities.ShoulderHash == itemHash ||
                    trackedQualities.UtilityHash == itemHash) return true;
            }
            ZDO zdo = GetEquipmentZdo(equipment);
            return zdo != null && (zdo.GetInt(ZDOVars.s_chestItem) == itemHash ||
                zdo.GetInt(ZDOVars.s_legItem) == itemHash ||
                zdo.GetInt(ZDOVars.s_helmetItem) == itemHash ||
                zdo.GetInt(ZDOVars.s_shoulderItem) == itemHash ||
                zdo.GetInt(ZDOVars.s_utilityItem) == itemHash);
        }

        private static bool IsArmorItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            ItemDrop.ItemData.ItemType itemType = item.m_shared.m_itemType;
            return itemType == ItemDrop.ItemData.ItemType.Chest ||
                   itemType == ItemDrop.ItemData.ItemType.Legs ||
                   itemType == ItemDrop.ItemData.ItemType.Helmet ||
                   itemType == ItemDrop.ItemData.ItemType.Shoulder ||
                   itemType == ItemDrop.ItemData.ItemType.Utility;
        }

        /// <summary>
        /// Decided from the shared item type on the prefab; a hash ObjectDB does not know is not
        /// armor.
        /// </summary>
        private static bool IsArmorPrefab(int itemHash)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            return item != null && IsArmorItem(item.m_itemData);
        }

        /// <summary>
        /// A fist weapon is any Hands-type item or any item that uses the Unarmed skill.
        /// </summary>
        private static bool IsFistWeaponPrefab(int itemHash)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = item == null ?
                null : item.m_itemData?.m_shared;
            return shared != null && (shared.m_itemType ==
                ItemDrop.ItemData.ItemType.Hands || shared.m_skillType ==
                Skills.SkillType.Unarmed);
        }

        private static bool IsShieldPrefab(int itemHash)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            return item?.m_itemData?.m_shared != null &&
                item.m_itemData.m_shared.m_itemType ==
                    ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>
        /// Shield is tested before fist, so an item matching both is treated as a shield.
        /// </summary>
        private static FallbackParticleKind GetFallbackParticleKind(int itemHash)
        {
            if (IsShieldPrefab(itemHash)) return FallbackParticleKind.Shield;
            if (IsFistWeaponPrefab(itemHash)) return FallbackParticleKind.Fist;
            return FallbackParticleKind.None;
        }

        /// <summary>
        /// Deletes a leftover fist fog child from the hand; no new object is created here.
        /// </summary>
        private static void UpdateFistHandFog(Transform hand, bool equipped,
            int quality)
        {
            if (hand == null) return;
            Transform obsoleteFog = hand.Find(FistFogName);
            if (obsoleteFog != null)
            {
                Object.Destroy(obsoleteFog.gameObject);
            }
        }

        /// <summary>
        /// Hashes the drop prefab's name so tracked qualities can be matched against the item
        /// hashes VisEquipment and the ZDO carry; items without a drop prefab hash to 0, the value
        /// used for empty slots.
        /// </summary>
        private static int GetItemHash(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab == null ? 0 :
                GetStableHashCode(item.m_dropPrefab.name);
        }

        /// <summary>
        /// Two DJB-style lanes over the even and odd characters, combined with a fixed multiplier
        /// in unchecked arithmetic. For "a", lane one becomes 5381*33 ^ 97 = 177604, the loop stops
        /// at the last index, lane two stays 5381, and the wrapped sum is 372029373. Null or empty
        /// strings give 0.
        /// </summary>
        private static int GetStableHashCode(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            unchecked
            {
                int hash1 = 5381;
                int hash2 = hash1;
                for (int i = 0; i < value.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ value[i];
                    if (i == value.Length - 1) break;
                    hash2 = ((hash2 << 5) + hash2) ^ value[i + 1];
                }
                return hash1 + (hash2 * 1566083941);
            }
        }

        private static ZDO GetEquipmentZdo(VisEquipment equipment)
        {
            ZNetView netView = VisEquipmentNetViewField?.GetValue(equipment) as ZNetView;
            return netView?.GetZDO();
        }

        /// <summary>
        /// Stores the five armor hashes and qualities for this equipment and, when this client owns
        /// the network view, also writes chest, leg, helmet and utility qualities to ZDO keys that
        /// other clients read in ResolveArmorQuality. Empty slots record hash 0 and quality 0.
        /// </summary>
        private static void RecordArmorQualities(VisEquipment equipment,
            ItemDrop.ItemData chest, ItemDrop.ItemData legs,
            ItemDrop.ItemData helmet, ItemDrop.ItemData shoulder,
            ItemDrop.ItemData utility)
        {
            if (equipment == null) return;
            ArmorQualityState state;
            if (!ArmorQualities.TryGetValue(equipment, out state))
            {
                // Entries of destroyed equipment are dropped as new ones come, so the table holds
                // only live humanoids.
                foreach (VisEquipment stale in new List<VisEquipment>(ArmorQualities.Keys))
                {
                    if (stale == null) ArmorQualities.Remove(stale);
                }
                state = new ArmorQualityState();
                ArmorQualities[equipment] = state;
            }
            state.ChestHash = GetItemHash(chest);
            state.ChestQuality = chest?.m_quality ?? 0;
            state.LegHash = GetItemHash(legs);
            state.LegQuality = legs?.m_quality ?? 0;
            state.HelmetHash = GetItemHash(helmet);
            state.HelmetQuality = helmet?.m_quality ?? 0;
            state.ShoulderHash = GetItemHash(shoulder);
            state.ShoulderQuality = shoulder?.m_quality ?? 0;
            state.UtilityHash = GetItemHash(utility);
            state.UtilityQuality = utility?.m_quality ?? 0;

            ZNetView netView = VisEquipmentNetViewField?.GetValue(equipment) as ZNetView;
            ZDO zdo = netView?.GetZDO();
            // Only the owner writes the ZDO; every other client keeps just its local table entry.
            if (zdo == null || !netView.IsOwner()) return;
            zdo.Set(ChestQualityZdoKey, state.ChestQuality);
            zdo.Set(LegQualityZdoKey, state.LegQuality);
            zdo.Set(HelmetQualityZdoKey, state.HelmetQuality);
            zdo.Set(UtilityQualityZdoKey, state.UtilityQuality);
        }

        /// <summary>
        /// Returns the highest of the native quality, the tracked slot quality and the ZDO quality
        /// for every slot whose hash matches. A chest with native quality 1 and tracked quality 12
        /// yields 12; a hash matching no slot returns the native value unchanged.
        /// </summary>
        private static int ResolveArmorQuality(VisEquipment equipment, int itemHash,
            int originalQuality)
        {
            if (equipment == null || itemHash == 0) return originalQuality;
            int quality = originalQuality;
            ArmorQualityState tracked;
            if (ArmorQualities.TryGetValue(equipment, out tracked))
            {
                if (tracked.ChestHash == itemHash) quality = Mathf.Max(quality, tracked.ChestQuality);
                if (tracked.LegHash == itemHash) quality = Mathf.Max(quality, tracked.LegQuality);
                if (tracked.HelmetHash == itemHash) quality = Mathf.Max(quality, tracked.HelmetQuality);
                if (tracked.ShoulderHash == itemHash) quality = Mathf.Max(quality, tracked.ShoulderQuality);
                if (tracked.UtilityHash == itemHash) quality = Mathf.Max(quality, tracked.UtilityQuality);
            }
            ZDO zdo = GetEquipmentZdo(equipment);
            if (zdo != null)
            {
                if (zdo.GetInt(ZDOVars.s_chestItem) == itemHash)
                    quality = Mathf.Max(quality, zdo.GetInt(ChestQualityZdoKey));
                if (zdo.GetInt(ZDOVars.s_legItem) == itemHash)
                    quality = Mathf.Max(quality, zdo.GetInt(LegQualityZdoKey));
                if (zdo.GetInt(ZDOVars.s_helmetItem) == itemHash)
                    quality = Mathf.Max(quality, zdo.GetInt(HelmetQualityZdoKey));
                // Shoulder quality comes from the vanilla ZDO field rather than a custom key.
                if (zdo.GetInt(ZDOVars.s_shoulderItem) == itemHash)
                    quality = Mathf.Max(quality, zdo.GetInt(ZDOVars.s_shoulderItemQuality));
                if (zdo.GetInt(ZDOVars.s_utilityItem) == itemHash)
                    quality = Mathf.Max(quality, zdo.GetInt(UtilityQualityZdoKey));
            }
            return quality;
        }

        /// <summary>
        /// Owner only: writes the real quality of both hand items and both back items to custom ZDO
        /// keys, with 0 for empty slots.
        /// </summary>
        private static void RecordHandQualities(VisEquipment equipment,
            ItemDrop.ItemData rightHand, ItemDrop.ItemData leftHand,
            ItemDrop.ItemData leftBack, ItemDrop.ItemData rightBack)
        {
            if (equipment == null) return;
            ZNetView netView = VisEquipmentNetViewField?.GetValue(equipment) as ZNetView;
            ZDO zdo = netView?.GetZDO();
            if (zdo == null || !netView.IsOwner()) return;
            zdo.Set(LeftHandQualityZdoKey, leftHand?.m_quality ?? 0);
            zdo.Set(RightHandQualityZdoKey, rightHand?.m_quality ?? 0);
            zdo.Set(LeftBackQualityZdoKey, leftBack?.m_quality ?? 0);
            zdo.Set(RightBackQualityZdoKey, rightBack?.m_quality ?? 0);
        }

        /// <summary>
        /// Adds hand and back slots on top of the armor result. Each custom key falls back to the
        /// vanilla quality field when absent, so players without a custom value still use what the
        /// game synced, and the larger value wins.
        /// </summary>
        private static int ResolveEquipmentQuality(VisEquipment equipment,
            int itemHash, int originalQuality)
        {
            int quality = ResolveArmorQuality(equipment, itemHash, originalQuality);
            ZDO zdo = GetEquipmentZdo(equipment);
            if (zdo == null || itemHash == 0) return quality;
            if (zdo.GetInt(ZDOVars.s_leftItem) == itemHash)
                quality = Mathf.Max(quality, zdo.GetInt(LeftHandQualityZdoKey,
                    zdo.GetInt(ZDOVars.s_leftItemQuality)));
            if (zdo.GetInt(ZDOVars.s_rightItem) == itemHash)
                quality = Mathf.Max(quality, zdo.GetInt(RightHandQualityZdoKey,
                    zdo.GetInt(ZDOVars.s_rightItemQuality)));
            if (zdo.GetInt(ZDOVars.s_leftBackItem) == itemHash)
                quality = Mathf.Max(quality, zdo.GetInt(LeftBackQualityZdoKey,
                    zdo.GetInt(ZDOVars.s_leftBackItemQuality)));
            if (zdo.GetInt(ZDOVars.s_rightBackItem) == itemHash)
                quality = Mathf.Max(quality, zdo.GetInt(RightBackQualityZdoKey,
                    zdo.GetInt(ZDOVars.s_rightBackItemQuality)));
            return quality;
        }

        /// <summary>
        /// Both checks look the effect up by its registered name hash and are false for a null
        /// player or before the effect exists.
        /// </summary>
        private static bool HasPotionEffect(Player player)
        {
            return player != null && PotentialStatusEffect?.StatusEffect != null &&
                   player.GetSEMan().HaveStatusEffect(
                       PotentialStatusEffect.StatusEffect.NameHash());
        }

        private static bool HasAdminPotionEffect(Player player)
        {
            return player != null && AdminPotentialStatusEffect?.StatusEffect != null &&
                   player.GetSEMan().HaveStatusEffect(
                       AdminPotentialStatusEffect.StatusEffect.NameHash());
        }

        /// <summary>
        /// Recognises the admin draught by its drop prefab name, or by its consume effect when that
        /// name does not match or the drop prefab is missing.
        /// </summary>
        private static bool IsAdminPotionItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == AdminItemPrefabName)
                return true;
            return AdminPotentialStatusEffect?.StatusEffect != null &&
                item.m_shared.m_consumeStatusEffect == AdminPotentialStatusEffect.StatusEffect;
        }

        /// <summary>
        /// Reads the embedded PNG until the buffer is full or the stream ends, decodes it into a
        /// texture that LoadImage resizes from its 2x2 placeholder, and wraps it in a sprite
        /// pivoted at the centre at 100 pixels per unit. Missing or undecodable data throws, which
        /// stops registration.
        /// </summary>
        private Sprite LoadEmbeddedIcon()
        {
            const string resource = "PotentialDraught.Assets.potential_draught_icon.png";
            using (Stream stream = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream(resource))
            {
                if (stream == null)
                    throw new FileNotFoundException(
                        $"Embedded icon resource not found: {resource}");
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) break;
                    offset += read;
                }

                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "PotentialDraughtIcon",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                if (!ImageConversion.LoadImage(texture, bytes, false))
                    throw new InvalidDataException(
                        "Could not decode the embedded potion icon.");

                return Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
            }
        }

        /// <summary>
        /// Registers the six routed handlers on the current ZRoutedRpc, once per instance; a new
        /// instance is registered again. Does nothing while no instance exists.
        /// </summary>
        private static void RegisterAdminPotionRpcs()
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            if (routedRpc == null || ReferenceEquals(routedRpc, _registeredAdminPotionRpcInstance)) return;
            routedRpc.Register<long>(RequestAdminPotionPurgeRpc,
                RPC_RequestAdminPotionPurge);
            routedRpc.Register<long>(ExecuteAdminPotionPurgeRpc,
                RPC_ExecuteAdminPotionPurge);
            routedRpc.Register<long>(RequestAdminPotionPermissionRpc,
                RPC_RequestAdminPotionPermission);
            routedRpc.Register<long, string, bool>(SetAdminPotionPermissionRpc,
                RPC_SetAdminPotionPermission);
            routedRpc.Register<long, bool>(SyncAdminPotionPermissionRpc,
                RPC_SyncAdminPotionPermission);
            routedRpc.Register<long, string>(AdminPotionCommandResultRpc,
                RPC_AdminPotionCommandResult);
            _registeredAdminPotionRpcInstance = routedRpc;
        }

        /// <summary>
        /// Server dispatch for types 1, 2, 5 and 7; packages reaching a non-server are ignored.
        /// Each branch reads its fields after the type byte in the order the sender wrote them, and
        /// unknown types are logged. The sender's peer ID is what each handler checks for admin
        /// rights.
        /// </summary>
        private static IEnumerator AdminPotionPermissionServerReceive(long sender, ZPackage package)
        {
            if (package == null || ZNet.instance == null || !ZNet.instance.IsServer())
                yield break;

            byte messageType = package.ReadByte();
            if (messageType == AdminPotionRequestPermissionMessage)
            {
                RPC_RequestAdminPotionPermission(sender, package.ReadLong());
            }
            else if (messageType == AdminPotionSetPermissionMessage)
            {
                RPC_SetAdminPotionPermission(sender, package.ReadLong(),
                    package.ReadString(), package.ReadBool());
            }
            else if (messageType == SetMaximumItemQualityMessage)
            {
                SetMaximumItemQualityOnServer(sender, package.ReadLong(), package.ReadInt());
            }
            else if (messageType == RequestAdminPotionPurgeMessage)
            {
                ExecuteAdminPotionPurgeOnServer(sender, package.ReadLong());
            }
            else
            {
                Instance.Logger.LogWarning(
                    $"Ignored unknown admin-potion server message {messageType} from {sender}.");
            }
            yield return null;
        }

        /// <summary>
        /// Client-side dispatch for the server-to-client message types 3, 4, 6 and 8; messages from
        /// any peer but the server are dropped, and other types are logged and ignored.
        /// </summary>
        private static IEnumerator AdminPotionPermissionClientReceive(long sender, ZPackage package)
        {
            if (package == null || sender != GetServerPeerUid()) yield break;
            byte messageType = package.ReadByte();
            if (messageType == AdminPotionSyncPermissionMessage)
            {
                RPC_SyncAdminPotionPermission(sender, package.ReadLong(), package.ReadBool());
            }
            else if (messageType == AdminPotionCommandResultMessage)
            {
                RPC_AdminPotionCommandResult(sender, package.ReadLong(), package.ReadString());
            }
            else if (messageType == SyncMaximumItemQualityMessage)
            {
                long targetPlayerId = package.ReadLong();
                int quality = package.ReadInt();
                // Target 0 applies the cap on every client; otherwise only the named player takes
                // it. Values below 1 are raised to 1.
                if (Player.m_localPlayer != null && (targetPlayerId == 0 ||
                    Player.m_localPlayer.GetPlayerID() == targetPlayerId))
                {
                    _synchronizedMaximumItemQuality = Mathf.Max(1, quality);
                    Instance.Logger.LogInfo(
                        $"Synchronized Forge maximum item quality: {_synchronizedMaximumItemQuality}.");
                }
            }
            else if (messageType == ExecuteAdminPotionPurgeMessage)
            {
                RemoveAdminPotionsFromLocalPlayer(package.ReadLong());
            }
            else
            {
                Instance.Logger.LogWarning(
                    $"Ignored unknown admin-potion client message {messageType} from {sender}.");
            }
            yield return null;
        }

        /// <summary>
        /// Addressed to whatever peer ID GetServerPeerUid resolves, so it reaches the server
        /// whether this process is a client or the host.
        /// </summary>
        private static void SendAdminPotionRequestToServer(ZPackage package)
        {
            if (_adminPotionPermissionRpc == null || ZRoutedRpc.instance == null) return;
            long serverPeerId = GetServerPeerUid();
            Instance.Logger.LogDebug(
                $"Sending admin-potion request to routed server peer {serverPeerId}.");
            _adminPotionPermissionRpc.SendPackage(serverPeerId, package);
        }

        /// <summary>
        /// Sends to every connected peer; each client filters by the player ID written inside the
        /// package.
        /// </summary>
        private static void BroadcastAdminPotionPackage(ZPackage package)
        {
            if (_adminPotionPermissionRpc == null || ZNet.instance == null) return;
            _adminPotionPermissionRpc.SendPackage(
                new List<ZNetPeer>(ZNet.instance.GetConnectedPeers()), package);
        }

        /// <summary>
        /// The broadcast reaches connected peers only, so when the target is this process's own
        /// player the local flag is also set directly.
        /// </summary>
        private static void SendAdminPotionPermissionSync(long playerId, bool allowed)
        {
            var package = new ZPackage();
            package.Write(AdminPotionSyncPermissionMessage);
            package.Write(playerId);
            package.Write(allowed);
            BroadcastAdminPotionPackage(package);
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                _localAdminPotionUseAllowed = allowed;
        }

        /// <summary>
        /// Target 0 addresses all clients; the value sent is this process's MaximumItemQuality,
        /// which on the server is its config value.
        /// </summary>
        private static void SendMaximumItemQualitySync(long targetPlayerId)
        {
            var package = new ZPackage();
            package.Write(SyncMaximumItemQualityMessage);
            package.Write(targetPlayerId);
            package.Write(MaximumItemQuality);
            BroadcastAdminPotionPackage(package);
        }

        /// <summary>
        /// Removes admin draughts from this process's player unless it is the requester, and tells
        /// the player how many went; returns the stack total removed.
        /// </summary>
        private static int RemoveAdminPotionsFromLocalPlayer(long requestingPlayerId)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() == requestingPlayerId) return 0;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return 0;

            int removed = RemoveAdminPotionItems(inventory);
            if (removed > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    $"An administrator removed {removed} Absolute Potential " +
                    $"potion{(removed == 1 ? string.Empty : "s")} from your inventory.");
                Instance.Logger.LogInfo(
                    $"Removed {removed} admin potion(s) from local player '{player.GetPlayerName()}'.");
            }
            return removed;
        }

        /// <summary>
        /// Copies the item list first because items are removed while iterating; each stack counts
        /// its full size, and a stack of 0 counts as 1.
        /// </summary>
        private static int RemoveAdminPotionItems(Inventory inventory)
        {
            if (inventory == null) return 0;
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            int removed = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                if (!IsAdminPotionItem(item)) continue;
                removed += Mathf.Max(1, item.m_stack);
                inventory.RemoveItem(item);
            }
            return removed;
        }

        /// <summary>
        /// Returns the total of admin draughts removed from loaded containers plus those removed
        /// from every ZDO holding a stored items string.
        /// </summary>
        private static int PurgeAdminPotionsFromWorldStorage()
        {
            int removed = 0;

            // Spawned chests and other containers carry live item data.
            // Mutate the loaded instances and call Container.Save so the server,
            // not only a stale ZDO copy, writes the purge back to disk.
            foreach (Container container in Object.FindObjectsOfType<Container>())
            {
                int containerRemoved = RemoveAdminPotionItems(container.GetInventory());
                if (containerRemoved <= 0) continue;
                removed += containerRemoved;
                ContainerSaveMethod?.Invoke(container, null);
            }

            // Also cover serialized ZDOs that are currently unloaded.
            IDictionary zdos = ZdoObjectsByIdField?.GetValue(ZDOMan.instance) as IDictionary;
            if (zdos == null) return removed;
            foreach (object value in zdos.Values)
            {
                ZDO zdo = value as ZDO;
                if (zdo == null) continue;
                string base64 = zdo.GetString(ZDOVars.s_items);
                if (string.IsNullOrEmpty(base64)) continue;
                try
                {
                    // An 8 by 100 scratch inventory is large enough to load a stored grid; a ZDO
                    // whose data fails to load is logged and skipped without stopping the purge.
                    var inventory = new Inventory("PotentialDraught_Purge", null, 8, 100);
                    inventory.Load(new ZPackage(base64));
                    int containerRemoved = RemoveAdminPotionItems(inventory);
                    // Inventories without admin draughts are not re-serialised, so their ZDO is
                    // left untouched.
                    if (containerRemoved <= 0) continue;
                    var output = new ZPackage();
                    inventory.Save(output);
                    zdo.Set(ZDOVars.s_items, output.GetBase64());
                    removed += containerRemoved;
                }
                catch (Exception ex)
                {
                    Instance.Logger.LogWarning(
                        "Could not inspect a stored world inventory during admin-potion purge: " + ex.Message);
                }
            }
            return removed;
        }

        /// <summary>
        /// Server side of type 7. After the admin check it counts the other players that will be
        /// told to purge, including the host's own player when that player is not the requester,
        /// purges the host's player and world storage, broadcasts type 8 so each client purges
        /// itself, and reports both counts to the requester.
        /// </summary>
        private static void ExecuteAdminPotionPurgeOnServer(long sender, long requestingPlayerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAdminOrHostPeer(sender, requestingPlayerId))
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    "The server rejected the purge: host or administrator access is required.");
                return;
            }

            int dispatchedPlayers = 0;
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer != null && peer.m_playerID != requestingPlayerId) dispatchedPlayers++;
            }
            if (Player.m_localPlayer != null &&
                Player.m_localPlayer.GetPlayerID() != requestingPlayerId)
            {
                dispatchedPlayers++;
            }

            RemoveAdminPotionsFromLocalPlayer(requestingPlayerId);
            int removedFromStorage = PurgeAdminPotionsFromWorldStorage();
            var package = new ZPackage();
            package.Write(ExecuteAdminPotionPurgeMessage);
            package.Write(requestingPlayerId);
            BroadcastAdminPotionPackage(package);
            SendAdminPotionCommandResult(requestingPlayerId, $"Purge complete: removed {removedFromStorage} " +
                $"admin potion{(removedFromStorage == 1 ? string.Empty : "s")} from world storage and delivered " +
                $"the inventory purge to {dispatchedPlayers} other connected player" +
                $"{(dispatchedPlayers == 1 ? string.Empty : "s")}.");
        }

        /// <summary>
        /// Server side of type 5: requires admin or host, rejects values below 1, saves the new cap
        /// to config and broadcasts it to all clients with target 0.
        /// </summary>
        private static void SetMaximumItemQualityOnServer(long sender,
            long requestingPlayerId, int requestedQuality)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAdminOrHostPeer(sender, requestingPlayerId))
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    "The server rejected the command: host or administrator access is required.");
                return;
            }
            if (requestedQuality < 1)
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    "Maximum item quality must be a positive whole number.");
                return;
            }

            _maximumItemQualityConfig.Value = requestedQuality;
            Instance.Config.Save();
            SendMaximumItemQualitySync(0);
            SendAdminPotionCommandResult(requestingPlayerId,
                $"Maximum item quality is now {requestedQuality}. " +
                "Creature scaling will adjust automatically.");
        }

        /// <summary>
        /// Splits the config value on '|', trims each part and drops blanks; ' a | |B ' gives the
        /// set {a, B}. An empty or blank value leaves the set empty.
        /// </summary>
        private static void LoadAllowedAdminPotionPlayerIdentities()
        {
            AllowedAdminPotionPlayerIdentities.Clear();
            string configuredIdentities =
                _allowedAdminPotionPlayerIdentitiesConfig?.Value;
            if (string.IsNullOrWhiteSpace(configuredIdentities)) return;
            foreach (string identity in configuredIdentities.Split('|'))
            {
                string trimmedIdentity = identity.Trim();
                if (!string.IsNullOrEmpty(trimmedIdentity))
                    AllowedAdminPotionPlayerIdentities.Add(trimmedIdentity);
            }
        }

        /// <summary>
        /// Writes the set back sorted case-insensitively and joined with '|', so {b, A} becomes
        /// 'A|b', then saves the config file.
        /// </summary>
        private static void SaveAllowedAdminPotionPlayerIdentities()
        {
            var sortedIdentities = new List<string>();
            foreach (string identity in AllowedAdminPotionPlayerIdentities)
                sortedIdentities.Add(identity);
            sortedIdentities.Sort(StringComparer.OrdinalIgnoreCase);
            _allowedAdminPotionPlayerIdentitiesConfig.Value =
                string.Join("|", sortedIdentities.ToArray());
            Instance.Config.Save();
        }

        /// <summary>
        /// Picks the most stable identity available: platform user ID, then socket host name, then
        /// 'playfab:' plus the PlayFab ID, then 'peer:' plus the UID; empty when none exist. The
        /// allow list stores whatever this returns, so a player matches later only if their peer
        /// resolves to the same form.
        /// </summary>
        private static string GetPeerIdentity(ZNetPeer peer)
        {
            if (peer == null) return string.Empty;

            Splatform.PlatformUserID platformUserId;
            if (TryGetPeerPlatformUserId(peer, out platformUserId))
                return platformUserId.ToString();

            ISocket socket = ZNetPeerSocketField?.GetValue(peer) as ISocket;
            string hostName = socket?.GetHostName()?.Trim();
            if (!string.IsNullOrEmpty(hostName)) return hostName;
            if (!string.IsNullOrWhiteSpace(peer.m_playfabId))
                return "playfab:" + peer.m_playfabId.Trim();
            return peer.m_uid == 0 ? string.Empty : "peer:" + peer.m_uid;
        }

        /// <summary>
        /// Reads the private platform ID from a PlayFab socket; false for any other socket type, a
        /// missing field lookup or an invalid ID.
        /// </summary>
        private static bool TryGetPeerPlatformUserId(ZNetPeer peer,
            out Splatform.PlatformUserID platformUserId)
        {
            platformUserId = Splatform.PlatformUserID.None;
            ZPlayFabSocket playFabSocket = peer?.m_socket as ZPlayFabSocket;
            if (playFabSocket == null || PlayFabSocketPlatformUserIdField == null)
                return false;
            if (!(PlayFabSocketPlatformUserIdField.GetValue(playFabSocket) is
                    Splatform.PlatformUserID value) || !value.IsValid)
            {
                return false;
            }
            platformUserId = value;
            return true;
        }

        /// <summary>
        /// Asks ZRoutedRpc for the server peer ID through reflection; when that fails or gives 0,
        /// the host uses its own UID and a client its server peer's UID, and 0 is returned when
        /// there is no network.
        /// </summary>
        private static long GetServerPeerUid()
        {
            if (ZRoutedRpc.instance != null && RoutedRpcGetServerPeerIdMethod != null)
            {
                object result = RoutedRpcGetServerPeerIdMethod.Invoke(ZRoutedRpc.instance, null);
                if (result is long serverPeerId && serverPeerId != 0L) return serverPeerId;
            }
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer == null ? 0L : serverPeer.m_uid;
        }

        /// <summary>
        /// Linear search of connected peers; a player ID of 0 or no network returns null.
        /// </summary>
        private static ZNetPeer FindPeerByPlayerId(long playerId)
        {
            if (ZNet.instance == null || playerId == 0L) return null;
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer != null && peer.m_playerID == playerId) return peer;
            }
            return null;
        }

        /// <summary>
        /// Server-only check: true for this process itself or the server peer, for a peer whose
        /// platform user ID is on the admin list, or for one whose socket host name is; unknown
        /// senders are refused.
        /// </summary>
        private static bool IsAdminOrHostPeer(long sender, long playerId = 0L)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            if (sender == ZNet.GetUID() || sender == GetServerPeerUid()) return true;

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            Splatform.PlatformUserID platformUserId;
            if (TryGetPeerPlatformUserId(peer, out platformUserId) &&
                ZNet.instance.PlayerIsAdmin(platformUserId))
                return true;
            ISocket socket = ZNetPeerSocketField?.GetValue(peer) as ISocket;
            return socket != null && ZNet.instance.IsAdmin(socket.GetHostName());
        }

        /// <summary>
        /// Admins and the host always pass; everyone else needs their peer identity on the allow
        /// list.
        /// </summary>
        private static bool IsAdminPotionAllowed(long sender, long playerId)
        {
            if (IsAdminOrHostPeer(sender, playerId)) return true;
            string identity = GetPeerIdentity(ZNet.instance?.GetPeer(sender));
            return !string.IsNullOrEmpty(identity) &&
                   AllowedAdminPotionPlayerIdentities.Contains(identity);
        }

        /// <summary>
        /// Routed form of the purge request: checks admin rights on the server, then invokes the
        /// execute RPC on every peer, where each client clears its own inventory.
        /// </summary>
        private static void RPC_RequestAdminPotionPurge(long sender, long requestingPlayerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (!IsAdminOrHostPeer(sender, requestingPlayerId))
            {
                Instance.Logger.LogWarning(
                    $"Rejected unauthorized admin-potion purge request from routed peer {sender}.");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0, ExecuteAdminPotionPurgeRpc,
                requestingPlayerId);
        }

        /// <summary>
        /// Routed execute handler: accepts calls from the server only, skips the requester, and
        /// removes items whose drop prefab name is the admin draught's.
        /// </summary>
        private static void RPC_ExecuteAdminPotionPurge(long sender, long requestingPlayerId)
        {
            if (ZRoutedRpc.instance == null || sender != GetServerPeerUid()) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() == requestingPlayerId) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            List<ItemDrop.ItemData> items =
                new List<ItemDrop.ItemData>(inventory.GetAllItems());
            int removed = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                if (item?.m_dropPrefab == null ||
                    item.m_dropPrefab.name != AdminItemPrefabName) continue;
                removed += Mathf.Max(1, item.m_stack);
                inventory.RemoveItem(item);
            }
            if (removed > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    $"An administrator removed {removed} Absolute Potential " +
                    $"potion{(removed == 1 ? string.Empty : "s")} from your inventory.");
                Instance.Logger.LogInfo(
                    $"Removed {removed} admin potion(s) from local player '{player.GetPlayerName()}'.");
            }
        }

        /// <summary>
        /// Server side of type 1: accepts senders that are this process or a known peer, looked up
        /// by UID and then by player ID, and replies with that player's permission and the current
        /// cap.
        /// </summary>
        private static void RPC_RequestAdminPotionPermission(long sender, long playerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
                return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender) ?? FindPeerByPlayerId(playerId);
            if (sender != ZNet.GetUID() && peer == null)
            {
                Instance.Logger.LogWarning(
                    $"Rejected admin-potion permission request from unknown routed peer {sender}.");
                return;
            }
            SendAdminPotionPermissionSync(playerId,
                IsAdminPotionAllowed(sender, playerId));
            SendMaximumItemQualitySync(playerId);
        }

        /// <summary>
        /// Broadcast so the requesting client can print it; also printed directly when the
        /// requester is the host's own player, who is not a connected peer.
        /// </summary>
        private static void SendAdminPotionCommandResult(long requestingPlayerId, string message)
        {
            var package = new ZPackage();
            package.Write(AdminPotionCommandResultMessage);
            package.Write(requestingPlayerId);
            package.Write(message);
            BroadcastAdminPotionPackage(package);
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() ==
                requestingPlayerId)
                Console.instance?.Print(message);
        }

        /// <summary>
        /// Server side of type 2. Finds exactly one connected player by trimmed, case-insensitive
        /// name, resolves their peer, refuses the host, then adds or removes the peer's identity in
        /// the allow list, saves and syncs. Each failure is reported to the requester and changes
        /// nothing.
        /// </summary>
        private static void RPC_SetAdminPotionPermission(long sender,
            long requestingPlayerId, string playerName, bool allowed)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZRoutedRpc.instance == null) return;
            if (!IsAdminOrHostPeer(sender, requestingPlayerId))
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    "The server rejected the command: host or administrator access is required.");
                return;
            }
            ZNet.PlayerInfo target = default(ZNet.PlayerInfo);
            int found = 0;
            foreach (ZNet.PlayerInfo candidate in ZNet.instance.GetPlayerList())
            {
                if (!string.Equals(candidate.m_name?.Trim(), playerName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The first match raises the count to 1; any further match means the name is
                // ambiguous.
                if (found++ > 0)
                {
                    SendAdminPotionCommandResult(requestingPlayerId,
                        $"More than one connected player is named '{playerName}'.");
                    return;
                }
                target = candidate;
            }
            if (found == 0)
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    $"No connected player named '{playerName}' was found.");
                return;
            }

            // Resolve the connected peer by character ID, or by name as a fallback.
            string exactPlayerName = target.m_name;
            ZNetPeer targetPeer = null;
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer == null || (!peer.m_characterID.Equals(target.m_characterID) &&
                    !string.Equals(peer.m_playerName?.Trim(), exactPlayerName?.Trim(),
                        StringComparison.OrdinalIgnoreCase))) continue;
                targetPeer = peer;
                break;
            }
            // No peer matched, so the name may belong to the host's own player.
            bool isLocalHost = targetPeer == null && Player.m_localPlayer != null &&
                string.Equals(Player.m_localPlayer.GetPlayerName()?.Trim(),
                    exactPlayerName?.Trim(), StringComparison.OrdinalIgnoreCase);
            long targetPlayerId = targetPeer != null ? targetPeer.m_playerID :
                (isLocalHost ? Player.m_localPlayer.GetPlayerID() : 0);
            long targetUid = targetPeer != null ? targetPeer.m_uid :
                (isLocalHost ? ZNet.GetUID() : 0);
            if (targetUid == 0)
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    $"Found '{exactPlayerName}', but could not resolve their network peer. " +
                    "Try again after they finish loading.");
                return;
            }
            if (isLocalHost)
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    $"'{exactPlayerName}' is the host and is always authorized to use admin potions.");
                return;
            }
            string targetIdentity = GetPeerIdentity(targetPeer);
            if (string.IsNullOrEmpty(targetIdentity))
            {
                SendAdminPotionCommandResult(requestingPlayerId,
                    $"Could not determine a stable network identity for '{exactPlayerName}'.");
                return;
            }
            if (allowed) AllowedAdminPotionPlayerIdentities.Add(targetIdentity);
            else AllowedAdminPotionPlayerIdentities.Remove(targetIdentity);
            SaveAllowedAdminPotionPlayerIdentities();
            // Permission is recomputed rather than taken from the flag, so a disabled player who
            // is an admin is still synced as allowed.
            SendAdminPotionPermissionSync(targetPlayerId,
                IsAdminPotionAllowed(targetUid, targetPlayerId));
            SendAdminPotionCommandResult(requestingPlayerId, allowed
                ? $"'{exactPlayerName}' may now use admin potions."
                : $"Admin-potion permission disabled for '{exactPlayerName}'.");
        }

        /// <summary>
        /// Accepts only the server's sync addressed to this client's own player.
        /// </summary>
        private static void RPC_SyncAdminPotionPermission(long sender,
            long playerId, bool allowed)
        {
            if (sender != GetServerPeerUid() || Player.m_localPlayer == null ||
                Player.m_localPlayer.GetPlayerID() != playerId)
                return;
            _localAdminPotionUseAllowed = allowed;
        }

        private static void RPC_AdminPotionCommandResult(long sender,
            long requestingPlayerId, string message)
        {
            if (sender == GetServerPeerUid() && Player.m_localPlayer != null &&
                Player.m_localPlayer.GetPlayerID() == requestingPlayerId)
                Console.instance?.Print(message);
        }

        /// <summary>
        /// Arms a one-shot override for the next admin-draught upgrade; any positive whole number
        /// is accepted, and invalid input prints the usage and current value.
        /// </summary>
        private sealed class PotentialLevelsCommand : ConsoleCommand
        {
            public override string Name => "potentiallevels";
            public override string Help =>
                "potentiallevels <levels> - sets the number of levels added by your next admin-potion Forge upgrade";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                if (args == null || args.Length != 1 ||
                    !int.TryParse(args[0], out int requestedLevels) ||
                    requestedLevels < 1)
                {
                    Console.instance?.Print(
                        $"Usage: {Help}. Current value: {PendingAdminUpgradeLevels}.");
                    return;
                }

                PendingAdminUpgradeLevels = requestedLevels;
                AdminLevelOverrideArmed = true;
                Console.instance?.Print(
                    "The next Forge of Potential upgrade made while Absolute Potential is active will add " +
                    $"{requestedLevels} level{(requestedLevels == 1 ? string.Empty : "s")}. " +
                    "The setting resets to 1 after that click.");
            }
        }

        /// <summary>
        /// Sends type 7 to the server; it also registers the routed RPCs in case that step was
        /// skipped when the items were built.
        /// </summary>
        private sealed class PurgeAdminPotionsCommand : ConsoleCommand
        {
            public override string Name => "purgeadminpotions";
            public override string Help =>
                "purgeadminpotions - removes all admin potions from every other currently connected player";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                if (args != null && args.Length != 0)
                {
                    Console.instance?.Print("Usage: " + Help + ".");
                    return;
                }
                if (ZNet.instance == null || ZRoutedRpc.instance == null ||
                    Player.m_localPlayer == null)
                {
                    Console.instance?.Print(
                        "The purge command is only available while playing in a world.");
                    return;
                }
                RegisterAdminPotionRpcs();
                var package = new ZPackage();
                package.Write(RequestAdminPotionPurgeMessage);
                package.Write(Player.m_localPlayer.GetPlayerID());
                SendAdminPotionRequestToServer(package);
                Console.instance?.Print(
                    "Requesting removal of all admin potions from other players and world storage...");
            }
        }

        /// <summary>
        /// Both permission commands share the base class and differ only in the flag they send.
        /// </summary>
        private sealed class AllowAdminPotionCommand : SetAdminPotionPermissionCommand
        {
            public override string Name => "allowadminpotion";
            public override string Help =>
                "allowadminpotion <player name> - permits a connected player to use admin potions";
            protected override bool Allowed => true;
        }

        private sealed class DisableAdminPotionCommand : SetAdminPotionPermissionCommand
        {
            public override string Name => "disableadminpotion";
            public override string Help =>
                "disableadminpotion <player name> - revokes a connected player's admin-potion permission";
            protected override bool Allowed => false;
        }

        /// <summary>
        /// Checks the value locally before sending type 5; the server checks admin rights and the
        /// value again.
        /// </summary>
        private sealed class MaximumItemQualityCommand : ConsoleCommand
        {
            public override string Name => "maximumitemquality";
            public override string Help =>
                "maximumitemquality <quality> - changes the server's normal Forge upgrade cap";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                if (args == null || args.Length != 1 || !int.TryParse(args[0],
                    out int requestedQuality) || requestedQuality < 1)
                {
                    Console.instance?.Print(
                        $"Usage: {Help}. Current cap: {MaximumItemQuality}.");
                    return;
                }
                if (ZNet.instance == null || ZRoutedRpc.instance == null ||
                    Player.m_localPlayer == null)
                {
                    Console.instance?.Print(
                        "This command is only available while playing in a world.");
                    return;
                }

                var package = new ZPackage();
                package.Write(SetMaximumItemQualityMessage);
                package.Write(Player.m_localPlayer.GetPlayerID());
                package.Write(requestedQuality);
                SendAdminPotionRequestToServer(package);
                Console.instance?.Print(
                    $"Requesting maximum item quality {requestedQuality} from the server...");
            }
        }

        /// <summary>
        /// Sends type 2 with all arguments joined by spaces, so names containing spaces work; tab
        /// completion offers distinct, trimmed, sorted names from the player list.
        /// </summary>
        private abstract class SetAdminPotionPermissionCommand : ConsoleCommand
        {
            protected abstract bool Allowed { get; }

            public override bool IsCheat => true;

            public override List<string> CommandOptionList()
            {
                var names = new List<string>();
                if (ZNet.instance == null) return names;
                foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                {
                    string name = player.m_name?.Trim();
                    if (string.IsNullOrEmpty(name) || names.Contains(name)) continue;
                    names.Add(name);
                }
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return names;
            }

            public override void Run(string[] args)
            {
                if (args == null || args.Length == 0)
                {
                    Console.instance?.Print("Usage: " + Help + ".");
                    return;
                }
                if (ZNet.instance == null || ZRoutedRpc.instance == null ||
                    Player.m_localPlayer == null)
                {
                    Console.instance?.Print(
                        "This command is only available while playing in a world.");
                    return;
                }

                string playerName = string.Join(" ", args).Trim();
                var package = new ZPackage();
                package.Write(AdminPotionSetPermissionMessage);
                package.Write(Player.m_localPlayer.GetPlayerID());
                package.Write(playerName);
                package.Write(Allowed);
                SendAdminPotionRequestToServer(package);
                Console.instance?.Print(
                    $"Requesting server permission change for '{playerName}'...");
            }
        }

        /// <summary>
        /// On each local spawn the permission is reset to false and requested again, so an answer
        /// from an earlier spawn is never kept.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class AdminPotionPermissionSyncPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer ||
                    ZRoutedRpc.instance == null) return;
                _localAdminPotionUseAllowed = false;
                var package = new ZPackage();
                package.Write(AdminPotionRequestPermissionMessage);
                package.Write(__instance.GetPlayerID());
                SendAdminPotionRequestToServer(package);
            }
        }

        /// <summary>
        /// Blocks the local player from drinking an admin draught while not allowed: the original
        /// method is skipped, the call reports false, and permission is requested again so the next
        /// try uses a fresh answer. Other players and items pass through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class AdminPotionConsumptionPatch
        {
            private static bool Prefix(Player __instance,
                ItemDrop.ItemData item, ref bool __result)
            {
                if (__instance == null || __instance != Player.m_localPlayer ||
                    !IsAdminPotionItem(item) || _localAdminPotionUseAllowed) return true;
                __instance.Message(MessageHud.MessageType.Center,
                    "You are not authorized to use admin potions.");
                __result = false;
                if (ZRoutedRpc.instance != null)
                {
                    var package = new ZPackage();
                    package.Write(AdminPotionRequestPermissionMessage);
                    package.Write(__instance.GetPlayerID());
                    SendAdminPotionRequestToServer(package);
                }
                return false;
            }
        }

        // Temporarily raise the success chance and lower the break chance
        // for this one crafting attempt while a potion is active.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class ForgeCraftingPatch
        {
            /// <summary>
            /// Values Restore needs; a default state means the prefix changed nothing.
            /// </summary>
            private struct PatchState
            {
                internal ItemDrop.ItemData.SharedData SharedData;
                internal float OriginalChance;
                internal float OriginalBreakChance;
                internal ItemDrop.ItemData UpgradeItem;
                internal int OriginalQuality;
                internal bool Changed;
                internal bool QualityChanged;
                internal bool ConsumeAdminLevels;
            }

            /// <summary>
            /// Works on the recipe's first upgrader resource with shared data. It blocks the craft
            /// when the target level exceeds the cap unless an armed override is used with the
            /// admin effect: quality 25, cap 25 and no override gives target 26, warns and skips
            /// DoCrafting. With a potion active it sets the chances for this call and, for the
            /// admin effect with n above 1 levels armed, raises the item's quality by n - 1 until
            /// Restore.
            /// </summary>
            private static bool Prefix(Player player, Recipe ___m_craftRecipe,
                ItemDrop.ItemData ___m_craftUpgradeItem, ref PatchState __state)
            {
                bool hasAdminPotion = HasAdminPotionEffect(player);
                if (___m_craftRecipe?.m_resources == null) return true;

                foreach (Piece.Requirement requirement in ___m_craftRecipe.m_resources)
                {
                    // Only upgrader resources carry the chances this patch adjusts.
                    if (requirement?.m_upgraderResource != true ||
                        requirement.m_resItem == null)
                        continue;

                    ItemDrop.ItemData.SharedData sharedData =
                        requirement.m_resItem.m_itemData?.m_shared;
                    if (sharedData == null) continue;

                    bool useAdminLevels = hasAdminPotion && AdminLevelOverrideArmed;
                    int additionalLevels = useAdminLevels
                        ? PendingAdminUpgradeLevels : 1;
                    // Computed in long so a large level count cannot overflow; a missing upgrade
                    // item counts as quality 1.
                    long targetQuality = (long)(___m_craftUpgradeItem?.m_quality ?? 1) + additionalLevels;
                    int maximumQuality = MaximumItemQuality;
                    if (___m_craftUpgradeItem != null && targetQuality > maximumQuality && !useAdminLevels)
                    {
                        if (player != null)
                            player.Message(MessageHud.MessageType.Center,
                                $"The Forge of Potential is capped at level {maximumQuality}. " +
                                "Use potentiallevels with the admin potion to override it.");
                        return false;
                    }

                    // Without either effect the craft runs with its native chances.
                    if (!hasAdminPotion && !HasPotionEffect(player)) return true;

                    __state.SharedData = sharedData;
                    __state.OriginalChance = sharedData.m_upgradeChance;
                    __state.OriginalBreakChance = sharedData.m_breakChance;
                    __state.Changed = true;
                    // Admin effect: 1 success and 0 break; normal effect: 0.75 success and 0.10
                    // break.
                    sharedData.m_upgradeChance = hasAdminPotion ? 1f : PotionSuccessChance;
                    sharedData.m_breakChance = hasAdminPotion ? 0f : PotionBreakChance;

                    if (hasAdminPotion && ___m_craftUpgradeItem != null)
                    {
                        int configuredLevels = useAdminLevels
                            ? PendingAdminUpgradeLevels : 1;
                        __state.ConsumeAdminLevels = useAdminLevels;
                        if (configuredLevels > 1)
                        {
                            __state.UpgradeItem = ___m_craftUpgradeItem;
                            __state.OriginalQuality = ___m_craftUpgradeItem.m_quality;
                            __state.QualityChanged = true;
                            // Capped at int.MaxValue; quality 10 with 5 levels armed becomes 14
                            // for the duration of the call.
                            long boostedQuality =
                                (long)___m_craftUpgradeItem.m_quality + configuredLevels - 1L;
                            ___m_craftUpgradeItem.m_quality = boostedQuality > int.MaxValue ?
                                int.MaxValue : (int)boostedQuality;
                        }
                    }

                    Instance.Logger.LogDebug(
                        $"Potential Draught active: this attempt uses {sharedData.m_upgradeChance:P0} success, " +
                        $"{sharedData.m_breakChance:P0} break" +
                        (hasAdminPotion
                            ? $", adding {PendingAdminUpgradeLevels} level(s)."
                            : "."));
                    return true;
                }
                return true;
            }

            /// <summary>
            /// Postfix and Finalizer both restore, so values come back even when DoCrafting throws;
            /// Restore touches only what the prefix recorded.
            /// </summary>
            private static void Postfix(PatchState __state)
            {
                Restore(__state);
            }

            private static Exception Finalizer(Exception __exception,
                PatchState __state)
            {
                Restore(__state);
                return __exception;
            }

            /// <summary>
            /// Puts the chances and the item quality back and, if the armed override was used,
            /// disarms it and resets the level count to 1.
            /// </summary>
            private static void Restore(PatchState state)
            {
                if (state.Changed && state.SharedData != null)
                {
                    state.SharedData.m_upgradeChance = state.OriginalChance;
                    state.SharedData.m_breakChance = state.OriginalBreakChance;
                }
                if (state.QualityChanged && state.UpgradeItem != null)
                {
                    state.UpgradeItem.m_quality = state.OriginalQuality;
                }
                if (state.ConsumeAdminLevels)
                {
                    PendingAdminUpgradeLevels = 1;
                    AdminLevelOverrideArmed = false;
                }
            }
        }

        /// <summary>
        /// From level 5 on the scaler's colour is replaced by the band colour; lower levels keep
        /// the native colour.
        /// </summary>
        [HarmonyPatch(typeof(ParticleIntensityScaler), "EvaluateIntensityColor")]
        private static class PotentialGlowColorPatch
        {
            private static void Postfix(int ___lastItemDropLevel, ref Color __result)
            {
                if (___lastItemDropLevel >= 5)
                    __result = GetPotentialGlowColor(___lastItemDropLevel);
            }
        }

        /// <summary>
        /// The prefix swaps the native quality for the resolved one before the item is built; the
        /// postfix glows the attached object, with armor visuals taking the subtle path.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static class EquippedItemGlowPatch
        {
            private static void Prefix(VisEquipment __instance, int itemHash,
                ref int quality)
            {
                quality = ResolveEquipmentQuality(__instance, itemHash, quality);
            }

            private static void Postfix(VisEquipment __instance, int itemHash,
                int quality, ref GameObject __result)
            {
                ApplyPotentialGlow(__result, quality,
                    IsArmorVisual(__instance, itemHash),
                    GetFallbackParticleKind(itemHash));
            }
        }

        /// <summary>
        /// Same for armor pieces: each returned object is glowed, then the slot's arc effect is
        /// placed on a body bone.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
        private static class EquippedArmorGlowPatch
        {
            private static void Prefix(VisEquipment __instance, int itemHash,
                ref int quality)
            {
                quality = ResolveEquipmentQuality(__instance, itemHash, quality);
            }

            private static void Postfix(VisEquipment __instance, int itemHash,
                int quality, ref List<GameObject> __result)
            {
                if (__result != null && __result.Count > 0)
                {
                    bool subtle = IsArmorPrefab(itemHash);
                    foreach (GameObject item in __result)
                    {
                        ApplyPotentialGlow(item, quality, subtle,
                            GetFallbackParticleKind(itemHash));
                    }
                    ApplyAnchoredArmorElectricity(__instance, itemHash, quality);
                }
            }
        }

        // Refresh the actual hand visuals once VisEquipment has finished
        // selecting them.
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class FinalHandVisualGlowPatch
        {
            /// <summary>
            /// Qualities are resolved again here because the instance fields hold the native
            /// values.
            /// </summary>
            private static void Postfix(VisEquipment __instance,
                GameObject ___m_leftItemInstance, GameObject ___m_rightItemInstance,
                int ___m_leftItem, int ___m_rightItem,
                int ___m_leftItemQuality, int ___m_rightItemQuality)
            {
                int leftQuality = ResolveEquipmentQuality(__instance,
                    ___m_leftItem, ___m_leftItemQuality);
                int rightQuality = ResolveEquipmentQuality(__instance,
                    ___m_rightItem, ___m_rightItemQuality);
                ApplyPotentialGlow(___m_leftItemInstance, leftQuality, false,
                    GetFallbackParticleKind(___m_leftItem));
                ApplyPotentialGlow(___m_rightItemInstance, rightQuality, false,
                    GetFallbackParticleKind(___m_rightItem));
            }
        }

        /// <summary>
        /// Runs on every update and only clears leftover fist fog from both hands.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "CustomUpdate")]
        private static class FistHandGlowPatch
        {
            private static void Postfix(Transform ___m_leftHand,
                Transform ___m_rightHand, int ___m_leftItem, int ___m_rightItem,
                int ___m_leftItemQuality, int ___m_rightItemQuality)
            {
                bool fistEquipped = IsFistWeaponPrefab(___m_leftItem) ||
                    IsFistWeaponPrefab(___m_rightItem);
                int quality = Mathf.Max(___m_leftItemQuality, ___m_rightItemQuality);
                UpdateFistHandFog(___m_leftHand, fistEquipped, quality);
                UpdateFistHandFog(___m_rightHand, fistEquipped, quality);
            }
        }

        /// <summary>
        /// The stored item is loaded from the stand's ZDO into a clone; only when its quality is
        /// higher than the prefab's is the prefab's shared quality raised, and it is put back in
        /// the postfix or finalizer.
        /// </summary>
        [HarmonyPatch(typeof(ArmorStand), "SetVisualItem")]
        private static class ArmorStandStoredQualityPatch
        {
            private struct QualityState
            {
                internal ItemDrop PrefabDrop;
                internal int OriginalQuality;
                internal bool Changed;
            }

            private static void Prefix(int index, int itemHash,
                ZNetView ___m_nview, ref QualityState __state)
            {
                if (itemHash == 0 || ___m_nview == null || !___m_nview.IsValid()) return;
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
                ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                ZDO zdo = ___m_nview.GetZDO();
                if (item == null || zdo == null) return;

                ItemDrop.ItemData storedItem = item.m_itemData.Clone();
                ItemDrop.LoadFromZDO(storedItem, zdo, index);
                if (storedItem.m_quality <= item.m_itemData.m_quality) return;
                __state.PrefabDrop = item;
                __state.OriginalQuality = item.m_itemData.m_quality;
                __state.Changed = true;

                // Native ArmorStand.SetVisualItem loads a shared prefab Clone
                // without its stored quality. Temporarily supply that quality to
                // the native call so its own scaler chooses the correct shade.
                item.m_itemData.m_quality = storedItem.m_quality;
            }

            private static void Postfix(QualityState __state)
            {
                Restore(__state);
            }

            private static Exception Finalizer(Exception __exception,
                QualityState __state)
            {
                Restore(__state);
                return __exception;
            }

            private static void Restore(QualityState state)
            {
                if (state.Changed && state.PrefabDrop != null)
                {
                    state.PrefabDrop.m_itemData.m_quality = state.OriginalQuality;
                }
            }
        }

        /// <summary>
        /// Glows the stand's visual with the stand's quality; armor prefabs take the subtle path.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
        private static class ItemStandGlowPatch
        {
            private static void Postfix(int itemHash, int quality,
                GameObject ___m_visualItem)
            {
                ApplyPotentialGlow(___m_visualItem, quality, IsArmorPrefab(itemHash),
                    GetFallbackParticleKind(itemHash));
            }
        }

        /// <summary>
        /// Refreshes every icon glow after each grid redraw.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class InventoryItemIconGlowPatch
        {
            private static void Postfix(Inventory ___m_inventory,
                List<InventoryElement> ___m_elements)
            {
                UpdateInventoryIconGlows(___m_inventory, ___m_elements);
            }
        }

        /// <summary>
        /// Refreshes hotkey slot glows after each icon update.
        /// </summary>
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        private static class HotkeyItemIconGlowPatch
        {
            private static void Postfix(HotkeyBar __instance)
            {
                UpdateHotkeyIconGlows(__instance);
            }
        }

        /// <summary>
        /// A hash of 0 means the slot was emptied, so its body overlay and arcs are removed.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
        private static class ChestGlowCleanupPatch
        {
            private static void Postfix(VisEquipment __instance, int hash)
            {
                if (hash == 0) RemoveBodyArmorGlow(__instance, "Chest");
            }
        }

        /// <summary>
        /// Same cleanup for the legs slot when it is emptied.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
        private static class LegGlowCleanupPatch
        {
            private static void Postfix(VisEquipment __instance, int hash)
            {
                if (hash == 0) RemoveBodyArmorGlow(__instance, "Legs");
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped")]
        private static class CapeGlowCleanupPatch
        {
            private static void Postfix(VisEquipment __instance, int hash)
            {
                if (hash == 0) RemoveBodyArmorGlow(__instance, "Cape");
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetUtilityEquipped")]
        private static class UtilityGlowCleanupPatch
        {
            private static void Postfix(VisEquipment __instance, int hash)
            {
                if (hash == 0) RemoveBodyArmorGlow(__instance, "Utility");
            }
        }

        // SetupVisEquipment receives the actual server/local equipment quality.
        // Capture it even when VisEquipment receives the generic prefab quality.
        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static class ArmorQualityTrackingPatch
        {
            /// <summary>
            /// __0 is the VisEquipment argument; both record calls update the table and, for the
            /// owner, the ZDO keys.
            /// </summary>
            private static void Postfix(VisEquipment __0,
                ItemDrop.ItemData ___m_rightItem, ItemDrop.ItemData ___m_leftItem,
                ItemDrop.ItemData ___m_hiddenLeftItem,
                ItemDrop.ItemData ___m_hiddenRightItem,
                ItemDrop.ItemData ___m_chestItem,
                ItemDrop.ItemData ___m_legItem,
                ItemDrop.ItemData ___m_helmetItem,
                ItemDrop.ItemData ___m_shoulderItem,
                ItemDrop.ItemData ___m_utilityItem)
            {
                RecordArmorQualities(__0, ___m_chestItem, ___m_legItem,
                    ___m_helmetItem, ___m_shoulderItem, ___m_utilityItem);
                RecordHandQualities(__0, ___m_rightItem, ___m_leftItem,
                    ___m_hiddenLeftItem, ___m_hiddenRightItem);
            }
        }

        /// <summary>
        /// Dropped non-armor items glow by their own quality and kind.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Start")]
        private static class DroppedItemGlowPatch
        {
            private static void Postfix(ItemDrop __instance)
            {
                if (__instance?.m_itemData != null && !IsArmorItem(__instance.m_itemData))
                {
                    int itemHash = GetItemHash(__instance.m_itemData);
                    ApplyPotentialGlow(__instance.gameObject,
                        __instance.m_itemData.m_quality, false,
                        GetFallbackParticleKind(itemHash));
                }
            }
        }

        // Temporarily shorten the Forge's upgrade duration while a potion is active.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class ForgeDurationPatch
        {
            /// <summary>
            /// Original durations kept for Restore.
            /// </summary>
            private struct DurationState
            {
                internal float OriginalBaseDuration;
                internal float OriginalPerLevelDuration;
                internal bool Changed;
            }

            /// <summary>
            /// When the player has either effect at an upgrader station, scales both duration
            /// fields for this call: the admin effect multiplies by 0.01 and the normal one by 0.5,
            /// so 10 becomes 0.1 or 5. Postfix and Finalizer put the originals back.
            /// </summary>
            private static void Prefix(Player player,
                ref float ___m_upgraderDuration,
                ref float ___m_upgraderDurationPerLevel, ref DurationState __state)
            {
                CraftingStation station = player?.GetCurrentCraftingStation();
                bool hasAdminPotion = HasAdminPotionEffect(player);
                if ((!hasAdminPotion && !HasPotionEffect(player)) ||
                    station == null || !station.m_upgrader) return;

                __state.OriginalBaseDuration = ___m_upgraderDuration;
                __state.OriginalPerLevelDuration = ___m_upgraderDurationPerLevel;
                __state.Changed = true;
                float durationMultiplier = hasAdminPotion ? 0.01f : 0.5f;
                ___m_upgraderDuration = ___m_upgraderDuration * durationMultiplier;
                ___m_upgraderDurationPerLevel = ___m_upgraderDurationPerLevel * durationMultiplier;
            }

            private static void Postfix(ref float ___m_upgraderDuration,
                ref float ___m_upgraderDurationPerLevel, DurationState __state)
            {
                Restore(ref ___m_upgraderDuration,
                    ref ___m_upgraderDurationPerLevel, __state);
            }

            private static Exception Finalizer(Exception __exception,
                ref float ___m_upgraderDuration, ref float ___m_upgraderDurationPerLevel,
                DurationState __state)
            {
                Restore(ref ___m_upgraderDuration,
                    ref ___m_upgraderDurationPerLevel, __state);
                return __exception;
            }

            private static void Restore(ref float baseDuration,
                ref float perLevelDuration, DurationState state)
            {
                if (!state.Changed) return;
                baseDuration = state.OriginalBaseDuration;
                perLevelDuration = state.OriginalPerLevelDuration;
            }
        }
    }

}
