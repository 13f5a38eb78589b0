/*
 * Loads game data from JSON files under the config folder's Obeliskial_importing directory once
 * the game's content-building coroutine has finished, and merges it into the Globals dictionaries
 * through reflection. Awake installs Harmony patches; the CreateGameContent postfix then patches
 * the coroutine's MoveNext, and the first MoveNext that returns false runs ImportAll. ImportAll
 * indexes existing objects by normalized id in IdMap, builds non-card objects with Populate,
 * queues id references as PendingReference entries, imports cards through CardImporter, resolves
 * every queued reference and only then writes objects and cards into the source and runtime
 * dictionaries. The other patches rewrite card descriptions, refresh trait tooltip texts, compute
 * aura-charge item values from a per-call context stack, clear stale trait slots and log timings.
 * All state is static, and ImportAll clears its lists and maps before each run.
 */
using BepInEx;
using BepInEx.Logging;
using Cards;
using Cards.Data;
using Cards.Utility;
using Enums;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ObeliskialContentCompat
{
    /// <summary>
    /// Plugin entry type: it loads only in the game's executable and requires the dependency plugin
    /// named in BepInDependency, whose Essentials.RegisterMod it calls in Awake. Every member is
    /// static, so the single plugin instance only supplies Awake and its Logger.
    /// </summary>
    [BepInPlugin("com.fenvetra.obeliskialcontent", "Obeliskial Content (Compat)", "1.7.7.0")]
    [BepInProcess("AcrossTheObelisk.exe")]
    [BepInDependency("com.fenvetra.obeliskialessentials", BepInDependency.DependencyFlags.HardDependency)]
    public class ContentCompat : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake and also handed to CardImporter.Log by ImportAll.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created in Awake; PatchRoutineMoveNext uses it later to patch the coroutine, so Awake
        /// must have run before the first CreateGameContent call.
        /// </summary>
        private static Harmony harmony;

        /// <summary>
        /// Maps the name of the folder that directly holds a JSON file to the type built from it,
        /// ignoring case. ImportAll skips files in folders not listed here, except the "card"
        /// folders handled by CardImporter. For example &lt;root&gt;/mymod/trait/x.json becomes a
        /// TraitData.
        /// </summary>
        private static readonly Dictionary<string, Type> FolderTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "trait", typeof(TraitData) },
            { "subclass", typeof(SubClassData) },
            { "perk", typeof(PerkData) },
            { "perknode", typeof(PerkNodeData) },
            { "npc", typeof(NPCData) },
            { "loot", typeof(LootData) },
            { "item", typeof(ItemData) },
            { "cardback", typeof(CardbackData) },
            { "skin", typeof(SkinData) },
            { "pack", typeof(PackData) },
            { "event", typeof(EventData) },
            { "requirement", typeof(EventRequirementData) },
            { "combat", typeof(CombatData) },
            { "zone", typeof(ZoneData) },
            { "challengetrait", typeof(ChallengeTrait) },
            { "challenge", typeof(ChallengeData) },
            { "corruptionpack", typeof(CorruptionPackData) },
            { "cardplayer", typeof(CardPlayerPackData) },
            { "cardplayerpairs", typeof(CardPlayerPairsPackData) },
            { "cinematic", typeof(CinematicData) },
            { "keynotes", typeof(KeyNotesData) }
        };

        /// <summary>
        /// Names the Globals source dictionary for each imported type. LoadVanillaFromGlobals reads
        /// these to index existing objects and Inject writes into them; objects of a type missing
        /// here, such as AuraCurseData or cards, can be found in IdMap but are never written by
        /// Inject.
        /// </summary>
        private static readonly Dictionary<Type, string> TypeToGlobalField = new Dictionary<Type, string>
        {
            { typeof(TraitData), "_TraitsSource" },
            { typeof(SubClassData), "_SubClassSource" },
            { typeof(PerkData), "_PerksSource" },
            { typeof(PerkNodeData), "_PerksNodesSource" },
            { typeof(NPCData), "_NPCsSource" },
            { typeof(LootData), "_LootDataSource" },
            { typeof(ItemData), "_ItemDataSource" },
            { typeof(CardbackData), "_CardbackDataSource" },
            { typeof(SkinData), "_SkinDataSource" },
            { typeof(PackData), "_PackDataSource" },
            { typeof(EventData), "_Events" },
            { typeof(EventRequirementData), "_Requirements" },
            { typeof(CombatData), "_CombatDataSource" },
            { typeof(ZoneData), "_ZoneDataSource" },
            { typeof(ChallengeTrait), "_ChallengeTraitsSource" },
            { typeof(ChallengeData), "_WeeklyDataSource" },
            { typeof(CorruptionPackData), "_CorruptionPackDataSource" },
            { typeof(CardPlayerPackData), "_CardPlayerPackDataSource" },
            { typeof(CardPlayerPairsPackData), "_CardPlayerPairsPackDataSource" },
            { typeof(CinematicData), "_Cinematics" },
            { typeof(KeyNotesData), "_KeyNotes" }
        };

        private static readonly Dictionary<Type, string> ResourceFolderByType = new Dictionary<Type, string>
        {
            { typeof(TraitData), "Traits" },
            { typeof(SubClassData), "SubClass" },
            { typeof(PerkData), "Perks" },
            { typeof(PerkNodeData), "PerkNode" },
            { typeof(NPCData), "NPCs" },
            { typeof(LootData), "Loot" },
            { typeof(ItemData), "Items" },
            { typeof(CardbackData), "Cardbacks" },
            { typeof(SkinData), "Skins" },
            { typeof(PackData), "Packs" },
            { typeof(EventData), "World/Events" },
            { typeof(EventRequirementData), "World/Events/Requirements" },
            { typeof(CombatData), "World/Combats" },
            { typeof(ZoneData), "World/Zones" },
            { typeof(ChallengeTrait), "Challenge/Traits" },
            { typeof(ChallengeData), "Challenge/Weeks" },
            { typeof(CorruptionPackData), "CorruptionRewards" },
            { typeof(CardPlayerPackData), "CardPlayer" },
            { typeof(CardPlayerPairsPackData), "CardPlayerPairs" },
            { typeof(CinematicData), "Cinematics" },
            { typeof(KeyNotesData), "KeyNotes" },
        };

        /// <summary>
        /// Keys and values are names after Normalize: the JSON property on the left fills the
        /// member on the right, when the type has no member under the JSON property's own name.
        /// For example, "AutoUnlock" fills a member normalized to "initialunlock", and "Activation"
        /// fills a trait's Activations but an item's own Activation.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "stickerindifferent", "stickerindiferent" },
            { "autounlock", "initialunlock" },
            { "activation", "activations" },
            { "traitcardforallheroes", "traitcardforallheroes" }
        };

        /// <summary>
        /// Id index of every known object: keys ignore case, and each list holds at most one object
        /// per exact runtime type, since MapAdd and MapOverride compare GetType(). One id can thus
        /// hold both a CardDataNew and a CardRealtimeData. Cleared and refilled by each ImportAll.
        /// </summary>
        private static readonly Dictionary<string, List<object>> IdMap = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// References found while populating objects, resolved only after all files and cards are
        /// parsed, so a file may name an object defined in a file read later.
        /// </summary>
        private static readonly List<PendingReference> Pending = new List<PendingReference>();
        /// <summary>
        /// One queued id for one member of one target; list members queue one entry per id, all
        /// sharing the same Collected list.
        /// </summary>
        private class PendingReference { public object Target; public MemberInfo Member; public string Id; public bool IsList; public Type WantedType; public List<object> Collected; }
        /// <summary>
        /// Returned by ConvertToken in place of a value when the token is an id to look up.
        /// Populate turns it into a PendingReference for the member, one for each of Ids when an
        /// array names several; those share Collected, which gathers the list as they resolve.
        /// </summary>
        private class PendingMarker { public string Id; public bool IsList; public Type WantedType; public List<string> Ids; public List<object> Collected; }

        // Embedded items given inline as JSON: parsed once per JSON string, shared by every
        // reference to the same JSON.
        private static readonly Dictionary<string, ItemData> EmbeddedItemsByJson = new Dictionary<string, ItemData>(StringComparer.Ordinal);
        /// <summary>
        /// Embedded items that carry an id, in parse order; ImportAll registers them in IdMap with
        /// MapOverride and adds them to the overridden list, so Inject writes them into the item
        /// dictionary.
        /// </summary>
        private static readonly List<KeyValuePair<string, ItemData>> EmbeddedItems = new List<KeyValuePair<string, ItemData>>();
        private static int skippedCards = 0;

        /// <summary>
        /// Target and item of the Item.DoItemData call in progress, for GetModifiedValue calls made
        /// without them.
        /// </summary>
        private struct ItemDamageContext
        {
            public Character Target;
            public ItemData ItemData;
        }

        /// <summary>
        /// Pushed by the DoItemData prefix and popped by its postfix, so nested DoItemData calls
        /// each see their own entry on top through Peek. An empty stack yields a default context
        /// whose members are null.
        /// </summary>
        private static readonly Stack<ItemDamageContext> ItemDamageContexts = new Stack<ItemDamageContext>();
        /// <summary>
        /// Card ids named by an embedded item. They are kept here because embedded items are parsed
        /// while cards are still being imported, and are resolved in ResolveEmbeddedItemRefs once
        /// all cards are in IdMap.
        /// </summary>
        private class PendingEmbeddedItemRef { public ItemData Item; public string SingleId; public string[] ListIds; }
        private static readonly List<PendingEmbeddedItemRef> PendingEmbeddedItemRefs = new List<PendingEmbeddedItemRef>();

        // Aura/curse name -> id, used to rewrite sprite tags in card descriptions.
        private static readonly Dictionary<string, string> CurseNameToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Group 1 is everything after "name=" up to the next '&gt;', spaces included, so
        /// "&lt;sprite name=Some Name&gt;" captures "Some Name".
        /// </summary>
        private static readonly Regex SpriteTagRegex = new Regex("<sprite name=([^>]+)>", RegexOptions.Compiled);
        /// <summary>
        /// Sprites by name, ignoring case: PNG files under "sprite" folders keyed by lower-case
        /// file name, then card description sprites under their own names. Rebuilt by
        /// BuildSpriteIndex and read by ResolveSprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteByName = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set once Globals and Texts exist and before any file is read, so the trait text files
        /// are read at most once per process, even when reading fails part-way.
        /// </summary>
        private static bool ModTraitTextsLoaded = false;
        /// <summary>
        /// Trait names keyed by the normalized key of each translation line; ApplyModTraitTextTo
        /// looks them up by trait Id, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> ModTraitNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Trait descriptions keyed by the line key with its "_description" suffix removed.
        /// </summary>
        private static readonly Dictionary<string, string> ModTraitDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until DebugEnabled first runs; the cached answer then holds for the rest of the
        /// process.
        /// </summary>
        private static bool? debugEnabled;
        private static string DebugLogPath { get { return Path.Combine(Paths.ConfigPath, "content-compat-debug.log"); } }
        /// <summary>
        /// Debug logging is on when content-compat-debug.enabled exists in the BepInEx config
        /// folder at first use; adding or removing the file later has no effect until restart. A
        /// check that throws counts as off.
        /// </summary>
        private static bool DebugEnabled
        {
            get
            {
                if (!debugEnabled.HasValue)
                {
                    try { debugEnabled = File.Exists(Path.Combine(Paths.ConfigPath, "content-compat-debug.enabled")); }
                    catch { debugEnabled = false; }
                }
                return debugEnabled.Value;
            }
        }
        /// <summary>
        /// Appends one timestamped line to DebugLogPath per call; write errors are swallowed so a
        /// diagnostic never breaks the patched game method it runs in.
        /// </summary>
        private static void Dbg(string message)
        {
            if (!DebugEnabled) return;
            try { File.AppendAllText(DebugLogPath, string.Format("[{0:HH:mm:ss.fff}] {1}\n", DateTime.Now, message)); }
            catch { }
        }

        // === Timing instrumentation =========================================
        // Measures where CreateGameContent time goes: per-MoveNext segments
        // (from the coroutine's state machine), the import, and the
        // description-rebuild postfix.
        private static readonly Stopwatch AppClock = Stopwatch.StartNew();
        /// <summary>
        /// Restarted by each MoveNext prefix and read by the postfix, so it measures one coroutine
        /// step only.
        /// </summary>
        private static readonly Stopwatch RoutineClock = new Stopwatch();
        /// <summary>
        /// AppClock time when CreateGameContent returned; it stays 0 until then, and the finish log
        /// shows wall=-1 in that case.
        /// </summary>
        private static long routineStartTick;
        private static long routineCpuMs;      // summed per-MoveNext durations
        /// <summary>
        /// Number of MoveNext calls seen; routineMaxStepIndex holds this count at the slowest step,
        /// so it is 1-based.
        /// </summary>
        private static int routineSteps;
        private static long routineMaxStepMs;
        private static int routineMaxStepIndex;
        private static long descPostfixMs;
        private static int descPostfixCalls;
        /// <summary>
        /// Stays -1 until an import completes without an exception, which keeps the import timing
        /// line out of the log.
        /// </summary>
        private static long importElapsedMs = -1;

        /// <summary>
        /// Parallel lists with one entry per MoveNext call: its duration in ms and the state read
        /// before it.
        /// </summary>
        private static readonly List<int> routineStepMs = new List<int>(32);
        private static readonly List<int> routineStepState = new List<int>(32);
        /// <summary>
        /// State value read by the prefix before each step, or -1 when it could not be read.
        /// </summary>
        private static int routineCurState = -1;
        /// <summary>
        /// Cached handle to the iterator's state field, looked up again whenever the instance type
        /// differs from its declaring type.
        /// </summary>
        private static FieldInfo routineStateField = null;
        private static DateTime routineStartedAt = DateTime.Now;

        // segment labels, in yield order of Globals.CreateGameContentRoutine
        private static readonly string[] RoutineSegments =
        {
            "Cards", "Heroes", "SubClass", "NPCs", "CharClones", "AuraCurses", "CardClones",
            "Traits", "Perks", "PerkNodes", "Events", "Requirements", "Combats", "NodeEvents",
            "TierRewards", "Items", "Loot", "Packs", "Skins", "Cardbacks", "CorruptionPacks",
            "CardPlayerPacks", "CardPlayerPairs", "Cinematics", "Zones", "ChallengeTraits",
            "SaveText(final)", "End"
        };

        /// <summary>
        /// Count of slot-0 traits cleared by HeroAssignTraitPrefix during this process, reported in
        /// each of its log lines.
        /// </summary>
        private static int traitMigrations = 0;
        /// <summary>
        /// Keeps PatchRoutineMoveNext from patching MoveNext twice; it is set only after a patch
        /// succeeds, so a failed attempt is retried on the next CreateGameContent call.
        /// </summary>
        private static bool moveNextPatched = false;
        /// <summary>
        /// Set only after ImportAll returns without throwing; until then each finishing coroutine
        /// triggers another import attempt, and afterwards both RoutineMoveNextPostfix and
        /// SafeImportAll skip.
        /// </summary>
        private static bool importDone = false;
        /// <summary>
        /// Last list of imported non-card objects, used by Inject when it is called without an
        /// argument.
        /// </summary>
        private static List<KeyValuePair<string, object>> _overriddenNonCards = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Adds value under id unless the list already holds an object of the same exact type, so
        /// the first object indexed for each id and type wins. Example: a TraitData from
        /// _TraitsSource, indexed first, keeps its place when the same key appears again in
        /// _Traits. A null id or value is ignored.
        /// </summary>
        private static void MapAdd(string id, object value)
        {
            if (id == null || value == null) return;
            List<object> candidates;
            if (!IdMap.TryGetValue(id, out candidates))
            {
                candidates = new List<object>();
                IdMap[id] = candidates;
            }
            if (!candidates.Any(v => v.GetType() == value.GetType())) candidates.Add(value);
        }

        /// <summary>
        /// Like MapAdd, but an object of the same exact type is replaced in place rather than kept,
        /// which is how imported objects take over an id from the vanilla ones.
        /// </summary>
        private static void MapOverride(string id, object value)
        {
            if (id == null || value == null) return;
            List<object> candidates;
            if (!IdMap.TryGetValue(id, out candidates))
            {
                candidates = new List<object>();
                IdMap[id] = candidates;
            }
            int index = candidates.FindIndex(v => v.GetType() == value.GetType());
            if (index >= 0) candidates[index] = value;
            else candidates.Add(value);
        }

        /// <summary>
        /// Looks up id, ignoring case, and returns the first candidate that is an instance of
        /// wanted, or of its element type when wanted is an array or generic type (the first
        /// generic argument, so List&lt;TraitData&gt; looks for TraitData). With no match, or
        /// wanted null, it returns the first candidate of any type, so callers that need a type
        /// check it themselves. Unknown or null id gives null.
        /// </summary>
        private static object MapFind(string id, Type wanted)
        {
            List<object> candidates;
            if (id == null || !IdMap.TryGetValue(id, out candidates)) return null;
            if (wanted != null)
            {
                Type elem = wanted;
                if (wanted.IsArray) elem = wanted.GetElementType();
                else if (wanted.IsGenericType) elem = wanted.GetGenericArguments().FirstOrDefault();
                foreach (object c in candidates)
                    if (elem != null && elem.IsInstanceOfType(c)) return c;
            }
            return candidates.Count > 0 ? candidates[0] : null;
        }

        /// <summary>
        /// Registers the mod and installs the Harmony patches, finding each target by name and,
        /// where given, exact parameter types. A target that is not found is logged to the debug
        /// file and skipped; an exception stops the remaining patches, since one try block covers
        /// them all, and is logged as an error. The CreateGameContent postfix starts the import
        /// chain; the rest serve descriptions, traits and timing.
        /// </summary>
        private void Awake()
        {
            harmony = new Harmony("com.fenvetra.obeliskialcontent.compat");
            Log = base.Logger;
            Log.LogInfo("Obeliskial Content (Compat) initialized");
            Dbg("=== Awake: plugin loaded, v3 manual patch ===");
            // Registers this mod with the required dependency plugin before any patch is
            // installed.
            Obeliskial_Essentials.Essentials.RegisterMod("Obeliskial Content", "fenvetra", "Compatibility layer for AtO 1.7.7.x", "1.7.7.0", 20261128,
                "https://mods.example/content-compat", null, "Obeliskial Content", 2000000000, new string[] { "Core", "Content" }, "self-developed compatibility layer", true);
            try
            {
                // Patched as a postfix so its returned Coroutine already exists; that postfix then
                // patches the routine's MoveNext.
                MethodInfo createContent = AccessTools.Method(typeof(Globals), "CreateGameContent");
                if (createContent != null)
                {
                    harmony.Patch(createContent,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(CreateGameContentPostfix))));
                    Patches info = Harmony.GetPatchInfo(createContent);
                    Dbg("patched CreateGameContent; postfixes=" + (info == null ? -1 : info.Postfixes.Count));
                }
                else Dbg("WARN: public CreateGameContent not found");

                // Exact overload with parameters (CardRealtimeData, bool, Character, bool);
                // ForceRebuildDescription invokes the same one, so its calls also run this
                // postfix.
                MethodInfo setDescription = typeof(CardDescriptionUtility).GetMethod("SetDescriptionNew", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(CardRealtimeData), typeof(bool), typeof(Character), typeof(bool) }, null);
                if (setDescription != null)
                {
                    harmony.Patch(setDescription,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(SetDescriptionNewPostfix))));
                    Dbg("patched CardDescriptionUtility.SetDescriptionNew");
                }
                else Dbg("WARN: SetDescriptionNew not found");

                // Item effect patches for aura-charge special values; their targets are looked up
                // and reported inside PatchDynamicEnchantmentX.
                PatchDynamicEnchantmentX();

                // The prefix refreshes trait texts before the hover runs, the postfix logs what
                // was shown, and the finalizer logs an exception thrown during the hover.
                MethodInfo mouseEnter = AccessTools.Method(typeof(TraitRollOver), "OnMouseEnter");
                if (mouseEnter != null)
                {
                    harmony.Patch(mouseEnter,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(TraitRollOverOnMouseEnterPrefix))),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(TraitRollOverOnMouseEnterPostfix))),
                        finalizer: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(TraitRollOverOnMouseEnterFinalizer))));
                    Dbg("patched TraitRollOver.OnMouseEnter (prefix+postfix+finalizer)");
                    // Only attempted when OnMouseEnter was found, since it sits in that branch;
                    // the prefix fills null KeyNotes and Activations before the popup reads the
                    // trait.
                    MethodInfo popupSetTrait = AccessTools.Method(typeof(PopupManager), "SetTrait", new[] { typeof(TraitData), typeof(bool) });
                    if (popupSetTrait != null)
                    {
                        harmony.Patch(popupSetTrait,
                            prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(PopupManagerSetTraitPrefix))));
                        Dbg("patched PopupManager.SetTrait (KeyNotes guard)");
                    }
                    else Dbg("WARN: PopupManager.SetTrait(TraitData,bool) not found");
                }
                else Dbg("WARN: TraitRollOver.OnMouseEnter not found");

                HarmonyMethod setTraitPostfix = new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(TraitRollOverSetTraitPostfix)));
                // Both SetTrait overloads, (TraitData,int) and (string,int), share one postfix,
                // which reads the rollover's traitData field rather than the argument.
                foreach (Type[] sig in new Type[][] { new[] { typeof(TraitData), typeof(int) }, new[] { typeof(string), typeof(int) } })
                {
                    MethodInfo setTrait = AccessTools.Method(typeof(TraitRollOver), "SetTrait", sig);
                    if (setTrait != null)
                    {
                        harmony.Patch(setTrait, postfix: setTraitPostfix);
                        Dbg("patched TraitRollOver.SetTrait(" + sig[0].Name + ",int)");
                    }
                    else Dbg("WARN: TraitRollOver.SetTrait(" + sig[0].Name + ",int) not found");
                }

                // Diagnostic only: the postfix writes each trait row's state to the debug log.
                MethodInfo traitsTab = AccessTools.Method(typeof(HeroSelectionManager), "TraitsTabUpdate");
                if (traitsTab != null)
                {
                    harmony.Patch(traitsTab,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(TraitsTabUpdatePostfix))));
                    Dbg("patched HeroSelectionManager.TraitsTabUpdate (diagnostic)");
                }
                Dbg("manual patch stage done");

                // AssignTrait(string) prefix that clears a stale slot-0 trait before the game
                // assigns a trait.
                MethodInfo assignTrait = AccessTools.Method(typeof(Hero), "AssignTrait", new[] { typeof(string) });
                if (assignTrait != null)
                {
                    harmony.Patch(assignTrait,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(HeroAssignTraitPrefix))));
                    Dbg("patched Hero.AssignTrait (Trait0 migration)");
                }
                else Dbg("WARN: Hero.AssignTrait not found");

                // ChangeScene starts SceneClock; OnSceneLoaded, the LoadScene patches and the
                // Globals cache postfixes below read it.
                MethodInfo changeScene = AccessTools.Method(typeof(GameManager), "ChangeScene", new[] { typeof(string) });
                if (changeScene != null)
                {
                    harmony.Patch(changeScene,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(ChangeScenePrefix))));
                    Dbg("patched GameManager.ChangeScene (timing)");
                }

                MethodInfo townStart = AccessTools.Method(typeof(TownManager), "Start");
                if (townStart != null)
                {
                    harmony.Patch(townStart,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(TownStartPrefix))),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(TownStartPostfix))));
                    Dbg("patched TownManager.Start (timing)");
                }

                // Unity event rather than a patch; OnSceneLoaded only logs while SceneClock is
                // running.
                try { SceneManager.sceneLoaded += OnSceneLoaded; }
                catch (Exception ex) { Dbg("sceneLoaded hook: " + ex.Message); }

                MethodInfo loadScene = AccessTools.Method(typeof(SceneManager), "LoadScene", new[] { typeof(string) });
                if (loadScene != null)
                {
                    harmony.Patch(loadScene,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(LoadScenePrefix))),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(LoadScenePostfix))));
                    Dbg("patched SceneManager.LoadScene (timing)");
                }
                else Dbg("WARN: SceneManager.LoadScene not found");

                // Both Globals methods get a timing postfix chosen by name: ReleaseCache gets
                // ReleaseCachePostfix, the other CleanCardsPostfix.
                foreach (string name in new[] { "CleanInstantiatedCardData", "ReleaseCache" })
                {
                    MethodInfo m = AccessTools.Method(typeof(Globals), name);
                    if (m == null) { Dbg("WARN: Globals." + name + " not found"); continue; }
                    harmony.Patch(m,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), name == "ReleaseCache" ? nameof(ReleaseCachePostfix) : nameof(CleanCardsPostfix))));
                }
            }
            catch (Exception ex)
            {
                Dbg("manual patch FAILED: " + ex);
                Log.LogError("Patch failed: " + ex);
            }
        }

        /// <summary>
        /// Restarts RoutineClock just before a coroutine step and records the iterator's current
        /// state from its non-public &lt;&gt;1__state field. The field is looked up by reflection
        /// once per instance type; a read failure sets the state to -1, which DescribeSteps shows
        /// as (nostate).
        /// </summary>
        private static void RoutineMoveNextPrefix(object __instance)
        {
            RoutineClock.Restart();
            try
            {
                if (__instance != null)
                {
                    if (routineStateField == null || routineStateField.DeclaringType != __instance.GetType())
                        routineStateField = __instance.GetType().GetField("<>1__state", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (routineStateField != null) routineCurState = Convert.ToInt32(routineStateField.GetValue(__instance));
                }
            }
            catch { routineCurState = -1; }
        }

        /// <summary>
        /// Reads trait names and descriptions from plugin folders once both Globals and Texts
        /// exist; if either is missing it returns without setting the flag, so a later call tries
        /// again. Some language codes are first mapped to the language names used in the file
        /// names; other codes are used as they are. Only direct subfolders of the plugin path that
        /// contain moretranslations.txt are read, and in them only &lt;language&gt;_traits.txt.
        /// </summary>
        private static void LoadModTraitTexts()
        {
            if (ModTraitTextsLoaded) return;
            Globals g = Globals.Instance;
            if (g == null || Texts.Instance == null) return;
            // Set before reading so a failure part-way is not retried; entries read before the
            // failure stay in the maps.
            ModTraitTextsLoaded = true;
            string lang = g.CurrentLang;
            switch (lang)
            {
                case "zh-CN": lang = "简体中文"; break;
                case "en": lang = "English"; break;
                case "es": lang = "español"; break;
                case "ko": lang = "한국인"; break;
                case "sv": lang = "svenska"; break;
            }
            try
            {
                // Running total across all files, so each file's log line shows the entries read
                // so far.
                int count = 0;
                foreach (string dir in Directory.GetDirectories(Paths.PluginPath))
                {
                    if (!File.Exists(Path.Combine(dir, "moretranslations.txt")))
                        continue;
                    string file = Path.Combine(dir, lang + "_traits.txt");
                    if (!File.Exists(file))
                        continue;
                    foreach (string raw in File.ReadAllLines(file))
                    {
                        // Each line is key=value split at the first '='; lines without '=' or
                        // starting with it are skipped, and the value keeps everything after it
                        // untrimmed.
                        int eq = raw.IndexOf('=');
                        if (eq <= 0)
                            continue;
                        // The key is trimmed, stripped of spaces and lower-cased: "Some
                        // Trait_description=Text" gives key "sometrait_description", stored as
                        // ModTraitDescriptions["sometrait"] = "Text". A later line or file with
                        // the same key replaces the earlier value.
                        string key = raw.Substring(0, eq).Trim().Replace(" ", "").ToLower();
                        if (key.Length == 0)
                            continue;
                        string val = raw.Substring(eq + 1);
                        if (key.EndsWith("_description"))
                            ModTraitDescriptions[key.Substring(0, key.Length - "_description".Length)] = val;
                        else
                            ModTraitNames[key] = val;
                        // Also stored in Texts under "traits_" + key, the full key including any
                        // _description suffix; a failing SetText is ignored and not counted.
                        try { Texts.Instance.SetText("traits_" + key, val); count++; } catch { } // for 'Traits'-context lookups
                    }
                    Dbg("LoadModTraitTexts: " + file + " (" + count + " entries)");
                }
                if (count == 0)
                    Dbg("LoadModTraitTexts: no trait pack for lang=" + g.CurrentLang + "/" + lang);
            }
            catch (Exception ex)
            {
                Dbg("LoadModTraitTexts FAILED: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces null KeyNotes and Activations with empty lists; other members are left as they
        /// are, and a null trait is ignored.
        /// </summary>
        private static void EnsureTraitSafe(TraitData td)
        {
            if (td == null) return;
            try
            {
                if (td.KeyNotes == null) td.KeyNotes = new List<KeyNotesData>();
                if (td.Activations == null) td.Activations = new List<EventActivation>();
            }
            catch (Exception ex) { Dbg("EnsureTraitSafe " + td.Id + ": " + ex.Message); }
        }

        // Guards PopupManager.SetTrait against null KeyNotes/Activations.
        private static void PopupManagerSetTraitPrefix(TraitData __0)
        {
            EnsureTraitSafe(__0);
        }

        /// <summary>
        /// Looks up the trait's Id, ignoring case, in the mod text maps and overwrites TraitName
        /// and Description with what it finds, each independently. Returns true when at least one
        /// was replaced, false for a null trait or an empty Id.
        /// </summary>
        private static bool ApplyModTraitTextTo(TraitData td)
        {
            if (td == null || string.IsNullOrEmpty(td.Id)) return false;
            EnsureTraitSafe(td);
            bool any = false;
            string name;
            if (ModTraitNames.TryGetValue(td.Id, out name))
            {
                td.TraitName = name;
                any = true;
            }
            string desc;
            if (ModTraitDescriptions.TryGetValue(td.Id, out desc))
            {
                td.Description = desc;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Applies mod trait texts to every TraitData in both the source and runtime trait
        /// dictionaries. Inject calls it right after CreateTraitClones, so the rebuilt runtime
        /// traits carry the mod texts too; a missing or non-dictionary field is skipped.
        /// </summary>
        private static void ApplyModTraitTexts()
        {
            Globals g = Globals.Instance;
            if (g == null) return;
            int n = 0;
            foreach (string fieldName in new string[] { "_TraitsSource", "_Traits" })
            {
                try
                {
                    FieldInfo f = typeof(Globals).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    IDictionary dict = f != null ? f.GetValue(g) as IDictionary : null;
                    if (dict == null) continue;
                    foreach (DictionaryEntry e in dict)
                    {
                        TraitData td = e.Value as TraitData;
                        if (td != null && ApplyModTraitTextTo(td)) n++;
                    }
                }
                catch (Exception ex) { Dbg("ApplyModTraitTexts " + fieldName + ": " + ex.Message); }
            }
            Dbg("ApplyModTraitTexts: applied " + n + " trait text entries");
        }

        /// <summary>
        /// Writes one debug line listing all nine trait slots of the hero selection: NULL for a
        /// missing rollover, noData for one without a trait, else id[card id or -, d plus
        /// description length, collider on, off or noCol]. Changes nothing.
        /// </summary>
        private static void TraitsTabUpdatePostfix(HeroSelectionManager __instance)
        {
            try
            {
                string[] fields = { "_Trait0RO", "_Trait1ARO", "_Trait1BRO", "_Trait2ARO", "_Trait2BRO", "_Trait3ARO", "_Trait3BRO", "_Trait4ARO", "_Trait4BRO" };
                StringBuilder sb = new StringBuilder();
                foreach (string fname in fields)
                {
                    TraitRollOver ro = Traverse.Create(__instance).Field(fname).GetValue<TraitRollOver>();
                    if (ro == null) { sb.Append(fname).Append("=NULL; "); continue; }
                    TraitData td = Traverse.Create(ro).Field("traitData").GetValue<TraitData>();
                    if (td == null) { sb.Append(fname).Append("=noData; "); continue; }
                    BoxCollider2D col = ro.GetComponent<BoxCollider2D>();
                    string card = td.TraitCard == null ? "-" : td.TraitCard.Id;
                    int dl = td.Description == null ? 0 : td.Description.Length;
                    string cst = col == null ? "noCol" : (col.enabled ? "on" : "off");
                    sb.Append(td.Id).Append('[').Append(card).Append(",d").Append(dl).Append(',').Append(cst).Append("]; ");
                }
                Dbg("TraitRows: " + sb.ToString());
            }
            catch (Exception ex) { Dbg("TraitRows dump: " + ex.Message); }
        }

        /// <summary>
        /// After a rollover gets its trait, applies mod texts, and for a trait without TraitCard
        /// enables a disabled BoxCollider2D on the rollover so a text-only trait can still receive
        /// hovers. Traits with a card return after the text step.
        /// </summary>
        private static void TraitRollOverSetTraitPostfix(TraitRollOver __instance)
        {
            try
            {
                TraitData td = Traverse.Create(__instance).Field("traitData").GetValue<TraitData>();
                if (td == null) return;
                LoadModTraitTexts();
                ApplyModTraitTextTo(td);
                bool isTextOnly = td.TraitCard == null;
                if (!isTextOnly) return;
                BoxCollider2D col = __instance.GetComponent<BoxCollider2D>();
                if (col != null && !col.enabled) col.enabled = true;
                Dbg("TraitSet " + td.Id + ": text-only, collider=" + (col == null ? "NULL" : col.enabled.ToString()) +
                    ", descLen=" + (td.Description == null ? 0 : td.Description.Length) + ", notes=" + (td.KeyNotes == null ? "NULL" : td.KeyNotes.Count.ToString()));
            }
            catch (Exception ex) { Dbg("TraitSet postfix: " + ex.Message); }
        }

        /// <summary>
        /// Refreshes the hovered trait's texts in a fixed order: the game's SetNameAndDescription,
        /// then a non-empty Traits-context "&lt;id&gt;_description" text, then the mod texts last,
        /// so a mod description wins over both. Exceptions are logged and the hover itself still
        /// runs.
        /// </summary>
        private static void TraitRollOverOnMouseEnterPrefix(TraitRollOver __instance)
        {
            try
            {
                TraitData td = Traverse.Create(__instance).Field("traitData").GetValue<TraitData>();
                if (td == null) return;
                LoadModTraitTexts();
                td.SetNameAndDescription();

                string loc = Texts.Instance.GetText(td.Id + "_description", "Traits");
                if (!string.IsNullOrEmpty(loc)) td.Description = loc;

                ApplyModTraitTextTo(td);
            }
            catch (Exception ex) { Dbg("TraitHover prefix: " + ex.Message); }
        }

        /// <summary>
        /// Debug line after a hover: name, card, description and localized lengths, key note count
        /// and the first 90 characters of the description with newlines flattened.
        /// </summary>
        private static void TraitRollOverOnMouseEnterPostfix(TraitRollOver __instance)
        {
            try
            {
                TraitData td = Traverse.Create(__instance).Field("traitData").GetValue<TraitData>();
                if (td == null) return;
                string loc = null;
                try { loc = Texts.Instance.GetText(td.Id + "_description", "Traits"); } catch { }
                string desc = td.Description ?? "";
                string card = td.TraitCard == null ? "-" : td.TraitCard.Id;
                Dbg("TraitHover " + td.Id + ": name=" + td.TraitName + " card=" + card +
                    " descLen=" + desc.Length + " localizedLen=" + (string.IsNullOrEmpty(loc) ? 0 : loc.Length) +
                    " notes=" + (td.KeyNotes == null ? "NULL" : td.KeyNotes.Count.ToString()) +
                    " desc=" + desc.Replace("\n", " ").Substring(0, Math.Min(90, desc.Length)));
            }
            catch (Exception ex) { Dbg("TraitHover postfix: " + ex.Message); }
        }

        /// <summary>
        /// Runs after OnMouseEnter whether or not it threw; it only records the exception type and
        /// message and has no return value to change the outcome.
        /// </summary>
        private static void TraitRollOverOnMouseEnterFinalizer(Exception __exception)
        {
            if (__exception != null) Dbg("TraitHover EXCEPTION: " + __exception.GetType().Name + ": " + __exception.Message);
        }


        /// <summary>
        /// Records when content creation started, then patches the coroutine's MoveNext. If
        /// Globals.Instance is still null nothing is patched and moveNextPatched stays false, so
        /// the next CreateGameContent call tries again. The returned Coroutine is only checked for
        /// the log line.
        /// </summary>
        private static void CreateGameContentPostfix(ref Coroutine __result)
        {
            routineStartTick = AppClock.ElapsedMilliseconds;
            routineStartedAt = DateTime.Now;
            Dbg("CreateGameContent postfix hit, coroutine=" + (__result == null ? "NULL" : "ok"));
            Globals g = Globals.Instance;
            if (g == null) { Dbg("WARN: Globals.Instance is null; deferring patch to next call"); return; }
            PatchRoutineMoveNext(g);
        }

        // MoveNext is patched lazily, on the first CreateGameContent call.
        private static void PatchRoutineMoveNext(Globals g)
        {
            if (moveNextPatched) return;
            // Calls CreateGameContentRoutine once only to obtain its enumerator object, whose type
            // declares the MoveNext to patch; this probe is never advanced. The patch sits on the
            // type's MoveNext, so it also covers the routine instance the game is already running.
            MethodInfo routineMethod = typeof(Globals).GetMethod("CreateGameContentRoutine", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (routineMethod == null) { Dbg("WARN: CreateGameContentRoutine not found"); return; }
            object probe;
            try { probe = routineMethod.Invoke(g, null); }
            catch (Exception ex) { Dbg("CreateGameContentRoutine probe FAILED: " + ex); return; }
            if (probe == null) { Dbg("WARN: routine probe is null"); return; }
            Type stateMachine = probe.GetType();
            MethodInfo moveNext = stateMachine.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (moveNext == null) { Dbg("WARN: MoveNext not found on " + stateMachine.FullName); return; }
            harmony.Patch(moveNext,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(RoutineMoveNextPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(RoutineMoveNextPostfix))));
            moveNextPatched = true;
            Dbg("patched " + stateMachine.FullName + ".MoveNext");
        }

        /// <summary>
        /// Records the step's duration and state and tracks the slowest step. When MoveNext returns
        /// false the coroutine has finished; on the first such finish without a completed import it
        /// logs the timing summary and dictionary counts, then runs SafeImportAll, so the import
        /// starts only after the game has built all its own content.
        /// </summary>
        private static void RoutineMoveNextPostfix(ref bool __result)
        {
            long ms = RoutineClock.ElapsedMilliseconds;
            routineCpuMs += ms;
            routineSteps++;
            routineStepMs.Add((int)ms);
            routineStepState.Add(routineCurState);
            if (ms > routineMaxStepMs) { routineMaxStepMs = ms; routineMaxStepIndex = routineSteps; }
            if (__result || importDone) return; // not finished, or already imported
            Dbg("CreateGameContentRoutine finished (MoveNext=false), invoking import");
            // Wall time from CreateGameContent returning to this final step, including frames
            // between steps, unlike routineCpuMs which sums only the time spent inside MoveNext.
            long wall = routineStartTick > 0 ? AppClock.ElapsedMilliseconds - routineStartTick : -1;
            Log.LogInfo("[Timing] content routine: steps=" + routineSteps + " cpu=" + routineCpuMs + "ms " +
                "maxStep=" + routineMaxStepMs + "ms(at step " + routineMaxStepIndex + ") wall=" + wall + "ms | " +
                "descPostfix=" + descPostfixMs + "ms/" + descPostfixCalls + " calls | " +
                "started=" + routineStartedAt.ToString("HH:mm:ss.fff") + " ended=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            Log.LogInfo("[Timing] steps(ms): " + DescribeSteps());
            Log.LogInfo("[Timing] loaded: " + CountDict("_CardsSource") + " CardDataNew, " + CountDict("_Cards") + " CardRealtimeData, " + CountDict("_Traits") + " traits, " + CountDict("_SubClass") + " subclasses");
            SafeImportAll();
            if (importElapsedMs >= 0) Log.LogInfo("[Timing] import: " + importElapsedMs + "ms");
        }

        /// <summary>
        /// Formats the recorded steps as label=ms, comma separated. Labels come from
        /// RoutineSegments by step position, not by recorded state; steps past the 28 labels are
        /// named seg plus their 1-based position, so index 28 prints as seg29. Steps of 500 ms or
        /// more are starred, and an unreadable state adds (nostate).
        /// </summary>
        private static string DescribeSteps()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < routineStepMs.Count; i++)
            {
                int st = routineStepState[i];
                string seg = (i >= 0 && i < RoutineSegments.Length) ? RoutineSegments[i] : "seg" + (i + 1);
                if (routineStepMs[i] >= 500) sb.Append('*');
                sb.Append(seg).Append('=').Append(routineStepMs[i]);
                if (st < 0) sb.Append("(nostate)");
                if (i < routineStepMs.Count - 1) sb.Append(", ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Entry count of a Globals dictionary field, or -1 when the field is missing, is not a
        /// dictionary, or reading it throws.
        /// </summary>
        private static int CountDict(string fieldName)
        {
            try
            {
                FieldInfo f = typeof(Globals).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                IDictionary dict = f != null ? f.GetValue(Globals.Instance) as IDictionary : null;
                if (dict != null) return dict.Count;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Lets ImportAll succeed at most once: on an exception it logs, leaves importElapsedMs and
        /// importDone unchanged, and a later finished coroutine can try again.
        /// </summary>
        private static void SafeImportAll()
        {
            if (importDone) { Dbg("SafeImportAll: already done, skip duplicate"); return; }
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                ImportAll();
                sw.Stop();
                importElapsedMs = sw.ElapsedMilliseconds;
                importDone = true;
            }
            catch (Exception ex) { Dbg("ImportAll EXCEPTION: " + ex); Log.LogError("Import failed: " + ex); }
        }

        /// <summary>
        /// Rebuilds everything from scratch on each run. Order matters: vanilla objects are indexed
        /// first so imported ones can merge with them, game object retextures come next, then
        /// non-card JSON is parsed and merged; cards follow, since their importer resolves
        /// references through IdMap; then embedded item card lists, queued references and
        /// card-to-card links are resolved, and only then is anything written into Globals.
        /// </summary>
        private static void ImportAll()
        {
            Dbg("ImportAll START");
            skippedCards = 0;
            // Every per-run collection is cleared so a second import does not see references or
            // objects left from the first.
            Pending.Clear(); IdMap.Clear();
            CardImporter.PendingRareLinks.Clear();
            CardImporter.PendingAddCardLists.Clear();
            EmbeddedItemsByJson.Clear(); EmbeddedItems.Clear(); PendingEmbeddedItemRefs.Clear();
            Globals g = Globals.Instance;
            Dbg("Globals.Instance " + (g == null ? "NULL" : "ok"));
            // Vanilla indexing needs Globals; without it imported objects have nothing to merge
            // with and Inject later skips writing.
            if (g != null) { LoadModTraitTexts(); LoadVanillaFromGlobals(g); }
            Dbg("vanilla indexed: " + IdMap.Count);

            string root = Path.Combine(Paths.ConfigPath, "Obeliskial_importing");
            // Without the import folder it returns before the card importer is configured and
            // before anything is injected; the vanilla index built above remains.
            if (!Directory.Exists(root)) { Log.LogWarning("No Obeliskial_importing directory: " + root); return; }
            // Retextures run before the JSON data so GameObject references in that data find the
            // renamed objects through GoByName.
            ImportGameObjects(root);

            CardImporter.Log = Log;
            // The card importer gets its lookups as delegates: any reference through
            // ResolveAnyReference, auras and curses from IdMap and then Globals, sprites and audio
            // through the same resolvers used for queued references.
            CardImporter.FindReference = ResolveAnyReference;
            CardImporter.GetAuraCurse = delegate(string id)
            {
                if (string.IsNullOrEmpty(id)) return null;
                AuraCurseData ac = MapFind(id, typeof(AuraCurseData)) as AuraCurseData;
                if (ac != null) return ac;
                try { return g == null ? null : g.GetAuraCurseData(id); } catch { return null; }
            };
            CardImporter.GetSprite = ResolveSprite;
            CardImporter.GetAudio = ResolveAudio;

            int imported = 0;
            List<string> cardFiles = new List<string>();
            List<KeyValuePair<string, object>> overridden = new List<KeyValuePair<string, object>>();

            // Every JSON below the root is classified by the name of its immediate folder. Card
            // files are only collected here and imported after all other objects, so card
            // references to those objects can resolve.
            foreach (string file in Directory.GetFiles(root, "*.json", SearchOption.AllDirectories))
            {
                string folder = new DirectoryInfo(Path.GetDirectoryName(file)).Name;
                if (folder.Equals("card", StringComparison.OrdinalIgnoreCase))
                {
                    cardFiles.Add(file);
                    continue;
                }

                Type type;
                if (!FolderTypes.TryGetValue(folder, out type))
                    continue;

                string fileId = Path.GetFileNameWithoutExtension(file);
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(file));
                    // The file name without spaces and lower-cased is the id, "My Trait.json"
                    // giving "mytrait"; a subclass uses its SubclassName or SubClassName property
                    // instead when present.
                    string key = NormalizeId(fileId);
                    if (type == typeof(SubClassData))
                    {
                        string scn = json.Value<string>("SubclassName") ?? json.Value<string>("SubClassName");
                        if (!string.IsNullOrEmpty(scn)) key = NormalizeId(scn);
                    }

                    object created = CreateInstance(type);
                    if (created == null)
                        continue;
                    // Members are filled from JSON first, with id references queued in Pending;
                    // then a parameterless Init, if the type has one, runs on the populated
                    // object.
                    Populate(created, json, type);
                    CallInit(created, type);

                    // An existing object with the same id fills in the members the JSON does not provide;
                    // the new object then replaces it in the id map.
                    object old = MapFind(key, type);
                    if (old != null && !ReferenceEquals(old, created))
                        CopyMissingFields(created, old, type, json);

                    TraitData td = created as TraitData;
                    if (td != null) EnsureTraitSafe(td); // JSON traits pass through unpopulated KeyNotes/Activations
                    // Subclass post-processing needs both the JSON and the merged vanilla object;
                    // it runs before ResolvePending, so JSON trait references are still unset at
                    // that point.
                    if (type == typeof(SubClassData))
                        FixSubClassData(created, json, old, key);

                    // MapOverride replaces a vanilla object of the same type under the id, and the
                    // overridden list tells Inject to overwrite the Globals entry instead of
                    // skipping an existing key.
                    MapOverride(key, created);
                    overridden.Add(new KeyValuePair<string, object>(key, created));
                    Dbg("OVERRIDE " + folder + "/" + fileId + " -> " + key + " (" + type.Name + ")" + (old != null ? " [vanilla merged]" : " [new]"));
                    imported++;
                }
                catch (Exception ex)
                {
                    // A broken file is skipped with a warning and the loop continues with the next
                    // file.
                    Log.LogWarning("Skip " + folder + "/" + fileId + ": " + ex.Message);
                }
            }

            Dbg("parsed " + imported + " non-card items");
            IDictionary sourceCards = null;
            try
            {
                // Vanilla card definitions, looked up by the raw file name so an imported card can
                // start from the existing one under the same key.
                FieldInfo f = typeof(Globals).GetField("_CardsSource", BindingFlags.Instance | BindingFlags.NonPublic);
                sourceCards = f != null ? f.GetValue(g) as IDictionary : null;
            }
            catch { }

            int cards = 0;
            int cardFails = 0;
            List<KeyValuePair<string, CardDataNew>> builtCards = new List<KeyValuePair<string, CardDataNew>>();
            foreach (string file in cardFiles)
            {
                string fileId = Path.GetFileNameWithoutExtension(file);
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(file));
                    CardDataNew vanillaCard = null;
                    if (sourceCards != null && sourceCards.Contains(fileId))
                        vanillaCard = sourceCards[fileId] as CardDataNew;

                    // CardImporter.Import builds the card from JSON and the optional vanilla card;
                    // a null result skips the file without counting it as a failure.
                    CardDataNew card = CardImporter.Import(json, vanillaCard);
                    if (card != null)
                    {
                        // Cards are indexed under the raw file name; IdMap ignores case, and
                        // MapAdd keeps an object already indexed for this id and type.
                        MapAdd(fileId, card);
                        builtCards.Add(new KeyValuePair<string, CardDataNew>(fileId, card));
                        cards++;
                    }
                }
                catch (Exception ex)
                {
                    cardFails++;
                    Log.LogWarning("Skip card/" + fileId + ": " + ex.Message);
                }
            }
            Dbg("parsed " + cards + " cards (" + cardFails + " failed)");

            // Embedded items were parsed during the card imports above; registering them now lets
            // later lookups and Inject see them, overriding any item with that id.
            foreach (KeyValuePair<string, ItemData> kv in EmbeddedItems)
            {
                MapOverride(kv.Key, kv.Value);
                overridden.Add(new KeyValuePair<string, object>(kv.Key, kv.Value));
            }
            if (EmbeddedItems.Count > 0) Dbg("registered " + EmbeddedItems.Count + " embedded ItemData objects");
            // Embedded item card lists first, then the general queue, then card-to-card links; all
            // of them need the full set of cards in IdMap.
            ResolveEmbeddedItemRefs();
            ResolvePending();
            Dbg("pending resolved");
            ResolveCardReferences();
            Dbg("card references resolved");
            _overriddenNonCards = overridden;
            // Non-card objects are written into Globals before the cards, and InjectCards then
            // builds runtime cards from the card definitions.
            Inject(overridden);
            LogSubClassTrait0(overridden);
            Dbg("inject done");
            InjectCards(g, builtCards);
            Dbg("cards injected");
            Dbg("cards with ItemEnchantment resolved: " +
                builtCards.Count(kv => kv.Value.ItemEnchantment != null));
            CardImporter.Report("cards " + cards + "/" + (cards + cardFails));
            string summary = "Imported " + imported + " items + " + cards + " cards (new card model), " + cardFails + " card failures.";
            Log.LogInfo(summary);
            Dbg("ImportAll END: " + summary);
        }

        /// <summary>
        /// Indexes every object in the Globals source dictionaries named in TypeToGlobalField, then
        /// the runtime dictionaries listed below, each under its key with spaces removed and
        /// lower-cased. Because MapAdd keeps the first object of each type, a source object stays
        /// indexed over a same-typed runtime copy. Missing or failing fields are skipped with a
        /// debug log.
        /// </summary>
        private static void LoadVanillaFromGlobals(Globals g)
        {
            // Index the Globals source dictionaries (via reflection) under normalized ids.
            foreach (KeyValuePair<Type, string> entry in TypeToGlobalField)
            {
                try
                {
                    FieldInfo field = typeof(Globals).GetField(entry.Value, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (field == null) continue;
                    IDictionary dict = field.GetValue(g) as IDictionary;
                    if (dict == null) continue;
                    foreach (DictionaryEntry de in dict)
                        if (de.Value != null && de.Key != null) MapAdd(NormalizeId(de.Key.ToString()), de.Value);
                }
                catch (Exception ex) { Log.LogDebug("LoadVanilla " + entry.Value + ": " + ex.Message); }
            }

            // Runtime containers as well.
            foreach (string fieldName in new[] { "_Traits", "_SubClass", "_AurasCurses", "_NPCs", "_Cards", "_CardsSource" })
            {
                try
                {
                    FieldInfo field = typeof(Globals).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (field == null) continue;
                    IDictionary dict = field.GetValue(g) as IDictionary;
                    if (dict == null) continue;
                    foreach (DictionaryEntry de in dict)
                        if (de.Value != null && de.Key != null) MapAdd(NormalizeId(de.Key.ToString()), de.Value);
                }
                catch (Exception ex) { Log.LogDebug("LoadRuntime " + fieldName + ": " + ex.Message); }
            }

            // The sprite index is rebuilt on every import, before any JSON sprite reference is
            // resolved.
            BuildSpriteIndex(g);
        }

        // Sprite index: PNGs in "sprite" folders under the import root, then the
        // description sprites of the loaded cards.
        private static void BuildSpriteIndex(Globals g)
        {
            // Each PNG directly inside a folder named sprite, in any case, anywhere under the
            // import root becomes a sprite keyed by its trimmed, lower-cased file name; the first
            // file for a key wins and later duplicates are not loaded. Images that fail to decode
            // are skipped.
            SpriteByName.Clear();
            try
            {
                string root = Path.Combine(Paths.ConfigPath, "Obeliskial_importing");
                HashSet<string> files = new HashSet<string>(StringComparer.Ordinal);
                int fromFiles = 0;
                if (Directory.Exists(root))
                {
                    foreach (string f in Directory.GetFiles(root, "*.png", SearchOption.AllDirectories))
                    {
                        if (!string.Equals(new DirectoryInfo(Path.GetDirectoryName(f)).Name, "sprite", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string key = Path.GetFileNameWithoutExtension(f).Trim().ToLowerInvariant();
                        if (key.Length == 0 || !files.Add(key))
                            continue;
                        try
                        {
                            Texture2D tex = new Texture2D(0, 0);
                            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(f)))
                                continue;
                            // Full-image rect, centered pivot and 100 pixels per unit.
                            Sprite sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                            sp.name = key;
                            SpriteByName[key] = sp;
                            fromFiles++;
                        }
                        catch (Exception ex) { Dbg("LoadSprite " + key + ": " + ex.Message); }
                    }
                }

                // Card description sprites are added under their asset names, never replacing a
                // sprite loaded from file.
                foreach (string fn in new[] { "_CardsSource", "_Cards" })
                {
                    FieldInfo f = typeof(Globals).GetField(fn, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    IDictionary dict = f != null ? f.GetValue(g) as IDictionary : null;
                    if (dict == null) continue;
                    foreach (DictionaryEntry e in dict)
                    {
                        CardDataNew cn = e.Value as CardDataNew;
                        if (cn == null) continue;
                        // The description is read from the non-public field "description",
                        // searched up the base types.
                        FieldInfo fd = FindField(cn.GetType(), "description");
                        DescriptionData dd = fd == null ? null : fd.GetValue(cn) as DescriptionData;
                        if (dd != null && dd.Sprite != null)
                        {
                            string n = dd.Sprite.name;
                            if (!string.IsNullOrEmpty(n) && !SpriteByName.ContainsKey(n))
                                SpriteByName[n] = dd.Sprite;
                        }
                    }
                }
                Dbg("BuildSpriteIndex: " + SpriteByName.Count + " sprites (" + fromFiles + " custom)");
            }
            catch (Exception ex) { Dbg("BuildSpriteIndex: " + ex.Message); }
        }

        /// <summary>
        /// Derives the text-key form of a card id: "v2" removed anywhere, lower-cased, then one
        /// trailing "mnp" (unless the id contains cataclysm) or "np" cut. Example: "Abcv2np"
        /// becomes "abcnp" and then "abc".
        /// </summary>
        private static string TruncateCardId(string s)
        {
            // text-key id: without "v2" and without a trailing "mnp" (except "cataclysm" names) or "np"
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Replace("v2", "").ToLowerInvariant();
            if (s.EndsWith("mnp") && !s.Contains("cataclysm")) return s.Substring(0, s.Length - 3);
            if (s.EndsWith("np")) return s.Substring(0, s.Length - 2);
            return s;
        }

        // Takes the card name and fluff from the "cards" texts when a translation exists.
        private static void LocalizeCard(CardRealtimeData crd)
        {
            // Upgraded cards take their texts from the card they were upgraded from, through keys
            // c_<id>_name and c_<id>_fluff in the cards context; an empty lookup keeps the current
            // text.
            if (crd == null) return;
            try
            {
                string cid = crd.Id;
                if (!string.IsNullOrEmpty(crd.UpgradedFrom)) cid = crd.UpgradedFrom;
                string nm = Texts.Instance.GetText("c_" + TruncateCardId(cid) + "_name", "cards");
                if (!string.IsNullOrEmpty(nm)) crd.CardName = nm;
                string fl = Texts.Instance.GetText("c_" + TruncateCardId(cid) + "_fluff", "cards");
                if (!string.IsNullOrEmpty(fl)) crd.Fluff = fl;
            }
            catch (Exception ex) { Dbg("Localize " + crd.Id + ": " + ex.Message); }
        }

        // Drops the card's cached normalized description, rebuilds it through
        // SetDescriptionNew and points aura/curse sprite tags at their ids.
        private static void ForceRebuildDescription(CardRealtimeData crd)
        {
            if (crd == null) return;
            try
            {
                // Removes the card's entry from the Globals normalized-description cache, then
                // calls SetDescriptionNew(crd, true, null, false) by reflection, which also runs
                // the patched postfix. Sprite tags are remapped once more afterwards and, when
                // that changes the text, both the card and the cache get the new text.
                Globals g = Globals.Instance;
                PropertyInfo pn = typeof(Globals).GetProperty("CardsDescriptionNormalized", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                IDictionary normalized = pn == null ? null : pn.GetValue(g) as IDictionary;
                if (normalized != null && normalized.Contains(crd.Id)) normalized.Remove(crd.Id);
                MethodInfo method = typeof(CardDescriptionUtility).GetMethod("SetDescriptionNew", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(CardRealtimeData), typeof(bool), typeof(Character), typeof(bool) }, null);
                if (method != null) method.Invoke(null, new object[] { crd, true, null, false });
                else Dbg("ForceRebuildDescription: SetDescriptionNew not found");
                string desc = FixCurseSpriteNames(crd.DescriptionNormalized);
                if (desc != null && desc != crd.DescriptionNormalized)
                {
                    crd.DescriptionNormalized = desc;
                    if (normalized != null) normalized[crd.Id] = desc;
                }
                // Debug sample for three fixed ids only.
                if (crd.Id == "logisticalsupport" || crd.Id == "formulateplan" || crd.Id == "reconnoiter")
                {
                    string txt = crd.DescriptionNormalized ?? "";
                    if (txt.Length > 400) txt = txt.Substring(0, 400) + "...";
                    Dbg("NEW DESC " + crd.Id + ": dmg=" + (crd.DamageOriginal == null ? -1 : crd.DamageOriginal.Count) +
                        " auras=" + (crd.Auras == null || crd.Auras.Auras == null ? -1 : crd.Auras.Auras.Count) +
                        " draw=" + crd.DrawCard + " add=" + crd.AddCard + " text='" + txt.Replace("\n", " ") + "'");
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the invoked method in
                // TargetInvocationException, so the inner one is logged.
                Exception e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Dbg("ForceRebuildDescription " + crd.Id + " FAILED: " + e);
            }
        }

        /// <summary>
        /// Maps normalized aura and curse names to lower-cased ids from the runtime _AurasCurses
        /// dictionary; each entry contributes its Id, its dictionary key and its ACName as keys. An
        /// entry without Id falls back to its key, and with neither it is skipped. A later entry
        /// replaces an earlier one with the same normalized name.
        /// </summary>
        private static void BuildCurseNameMap(Globals g)
        {
            CurseNameToId.Clear();
            try
            {
                FieldInfo fc = FindField(typeof(Globals), "_AurasCurses");
                IDictionary dAC = fc == null ? null : fc.GetValue(g) as IDictionary;
                if (dAC != null)
                    foreach (DictionaryEntry e in dAC)
                    {
                        string k = e.Key as string;
                        AuraCurseData ac = e.Value as AuraCurseData;
                        if (ac != null)
                        {
                            string id = ac.Id;
                            if (string.IsNullOrEmpty(id)) id = k;
                            if (string.IsNullOrEmpty(id)) continue;
                            CurseNameToId[NormalizeSpriteName(id)] = id.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(k)) CurseNameToId[NormalizeSpriteName(k)] = id.ToLowerInvariant();
                            string an = ac.ACName;
                            if (!string.IsNullOrEmpty(an)) CurseNameToId[NormalizeSpriteName(an)] = id.ToLowerInvariant();
                        }
                    }
                Dbg("BuildCurseNameMap: " + CurseNameToId.Count + " name->id entries");
            }
            catch (Exception ex) { Dbg("BuildCurseNameMap: " + ex.Message); }
        }

        /// <summary>
        /// Lower-cases and removes spaces, so "Some Name" and "somename" match.
        /// </summary>
        private static string NormalizeSpriteName(string s)
        {
            return string.IsNullOrEmpty(s) ? s : s.ToLowerInvariant().Replace(" ", "");
        }

        // Rewrites <sprite name=X> to the aura/curse id when X names a known aura or curse.
        private static string FixCurseSpriteNames(string desc)
        {
            // With no map built the text is returned unchanged. Otherwise each tag whose
            // normalized name is known is rewritten to the id: with a map entry somename ->
            // someid, "<sprite name=Some Name>" becomes "<sprite name=someid>"; unknown tags stay
            // as written.
            if (string.IsNullOrEmpty(desc) || CurseNameToId.Count == 0) return desc;
            return SpriteTagRegex.Replace(desc, m =>
            {
                string name = NormalizeSpriteName(m.Groups[1].Value);
                string asset;
                return CurseNameToId.TryGetValue(name, out asset) ? "<sprite name=" + asset + ">" : m.Value;
            });
        }

        /// <summary>
        /// Postfix on SetDescriptionNew that counts calls and their total time for the timing
        /// summary; the finally block adds the time even if the core throws.
        /// </summary>
        private static void SetDescriptionNewPostfix(CardRealtimeData __0)
        {
            if (__0 == null) return;
            descPostfixCalls++;
            long t0 = AppClock.ElapsedMilliseconds;
            try { SetDescriptionNewPostfixCore(__0); }
            finally { descPostfixMs += AppClock.ElapsedMilliseconds - t0; }
        }

        /// <summary>
        /// Applies the X-equals-target wording change and the sprite-tag remapping to the
        /// description the game just built. Nothing is written when the description is empty or
        /// unchanged; otherwise the card gets the new text, and the Globals cache entry is updated
        /// only when the cache already holds this card. Any exception is swallowed so description
        /// building continues.
        /// </summary>
        private static void SetDescriptionNewPostfixCore(CardRealtimeData __0)
        {
            try
            {
                string cur = __0.DescriptionNormalized;
                if (string.IsNullOrEmpty(cur)) return;
                string fixedDesc = FixItemXEqualsTarget(__0, cur);
                if (CurseNameToId.Count > 0) fixedDesc = FixCurseSpriteNames(fixedDesc);
                if (fixedDesc == null || fixedDesc == cur) return;
                __0.DescriptionNormalized = fixedDesc;
                if (__0.Id != null && __0.Id.IndexOf("blizzard", StringComparison.OrdinalIgnoreCase) >= 0)
                    Dbg("SetDescPostfix " + __0.Id + ": " + fixedDesc.Replace("\n", " "));
                Globals g = Globals.Instance;
                PropertyInfo p = typeof(Globals).GetProperty("CardsDescriptionNormalized", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                IDictionary cache = p == null ? null : p.GetValue(g) as IDictionary;
                if (cache != null && cache.Contains(__0.Id)) cache[__0.Id] = fixedDesc;
            }
            catch { }
        }

        /// <summary>
        /// For cards whose enchantment, or else item, uses an AuracurseSetCharges special value,
        /// swaps the cardsXEqualsYour wording for the cardsXEqualsTarget wording. Each template's
        /// prefix is its text before the first '{', and every occurrence of the old prefix is
        /// replaced. Example: templates "A {0}" and "B {0}" turn each "A " into "B ". Missing
        /// texts, an empty old prefix or equal prefixes leave the text as is.
        /// </summary>
        private static string FixItemXEqualsTarget(CardRealtimeData data, string desc)
        {
            ItemData item = data.ItemEnchantment ?? data.Item;
            if (item == null || !UsesTargetAuraSpecialValue(item))
                return desc;

            string baseText = Texts.Instance.GetText("cardsXEqualsYour", "");
            string targetText = Texts.Instance.GetText("cardsXEqualsTarget", "");
            if (string.IsNullOrEmpty(baseText) || string.IsNullOrEmpty(targetText))
                return desc;

            int cut = baseText.IndexOf('{');
            int targetCut = targetText.IndexOf('{');
            string oldPrefix = cut >= 0 ? baseText.Substring(0, cut) : baseText;
            string newPrefix = targetCut >= 0 ? targetText.Substring(0, targetCut) : targetText;
            if (string.IsNullOrEmpty(oldPrefix) || oldPrefix == newPrefix)
                return desc;
            return desc.Replace(oldPrefix, newPrefix);
        }

        /// <summary>
        /// True when any of the item's six special values (three aura gains, two DTT values and the
        /// heal quantity) is an active AuracurseSetCharges value.
        /// </summary>
        private static bool UsesTargetAuraSpecialValue(ItemData item)
        {
            return IsAuracurseSetCharges(item.AuracurseGain1SpecialValue) ||
                IsAuracurseSetCharges(item.AuracurseGain2SpecialValue) ||
                IsAuracurseSetCharges(item.AuracurseGain3SpecialValue) ||
                IsAuracurseSetCharges(item.DttSpecialValues1) ||
                IsAuracurseSetCharges(item.DttSpecialValues2) ||
                IsAuracurseSetCharges(item.HealQuantitySpecialValue);
        }

        /// <summary>
        /// Only a value whose Use flag is set counts.
        /// </summary>
        private static bool IsAuracurseSetCharges(SpecialValues sv)
        {
            return sv.Use && sv.Name == SpecialValueModifierName.AuracurseSetCharges;
        }

        /// <summary>
        /// Hooks the item effect path so AuracurseSetCharges values can read the target's charges:
        /// DoItemData pushes and pops its target and item on ItemDamageContexts, and
        /// GetModifiedValue's prefix fills missing arguments from the top entry while its postfix
        /// recomputes the result. Each target is matched by exact parameter types and reported when
        /// absent.
        /// </summary>
        private static void PatchDynamicEnchantmentX()
        {
            Type[] doItemDataTypes = { typeof(Character), typeof(string), typeof(int), typeof(CardRealtimeData), typeof(string), typeof(ItemData), typeof(Character), typeof(int), typeof(CardRealtimeData), typeof(EventActivation) };
            MethodInfo doItemData = AccessTools.Method(typeof(Item), "DoItemData", doItemDataTypes);
            if (doItemData != null)
            {
                harmony.Patch(doItemData,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(ItemDoItemDataCapturePrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(ItemDoItemDataReleasePostfix))));
                Dbg("patched Item.DoItemData (dynamic enchantment X context)");
            }
            else Dbg("WARN: Item.DoItemData signature not found for dynamic enchantment X");

            Type[] getModifiedTypes = { typeof(int), typeof(SpecialValues), typeof(ItemData), typeof(Character) };
            MethodInfo getModified = AccessTools.Method(typeof(ItemData), "GetModifiedValue", getModifiedTypes);
            if (getModified != null)
            {
                harmony.Patch(getModified,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(ItemDataGetModifiedValueRestoreContextPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), nameof(ItemDataGetModifiedValueRoundAuracursePostfix))));
                Dbg("patched ItemData.GetModifiedValue (dynamic enchantment X)");
            }
            else Dbg("WARN: ItemData.GetModifiedValue signature not found for dynamic enchantment X");
        }

        /// <summary>
        /// Pushes before every DoItemData call, paired with the pop in the postfix.
        /// </summary>
        private static void ItemDoItemDataCapturePrefix(Character target, ItemData itemData)
        {
            ItemDamageContexts.Push(new ItemDamageContext { Target = target, ItemData = itemData });
        }

        /// <summary>
        /// Pops the entry pushed by the prefix; the count check keeps an unmatched postfix from
        /// throwing on an empty stack.
        /// </summary>
        private static void ItemDoItemDataReleasePostfix()
        {
            if (ItemDamageContexts.Count > 0) ItemDamageContexts.Pop();
        }

        /// <summary>
        /// For AuracurseSetCharges values only, supplies null itemData and target arguments before
        /// GetModifiedValue runs: itemData from the current DoItemData context, else the instance
        /// itself; target from the context, which stays null when the stack is empty.
        /// </summary>
        private static void ItemDataGetModifiedValueRestoreContextPrefix(ItemData __instance, SpecialValues specialValues, ref ItemData itemData, ref Character target)
        {
            if (!IsAuracurseSetCharges(specialValues)) return;
            ItemDamageContext ctx = ItemDamageContexts.Count > 0 ? ItemDamageContexts.Peek() : default(ItemDamageContext);
            if (itemData == null) itemData = ctx.ItemData ?? __instance;
            if (target == null) target = ctx.Target;
        }

        /// <summary>
        /// For AuracurseSetCharges values with a target, replaces the result with the target's
        /// charges of the source item's AuraCurseSetted times the value's Multiplier, rounded by
        /// Functions.FuncRoundToInt. The source item is the argument, else the context item, else
        /// the instance. Example: 7 charges and multiplier 2 give 14. Without AuraCurseSetted the
        /// game's result stays.
        /// </summary>
        private static void ItemDataGetModifiedValueRoundAuracursePostfix(ItemData __instance, SpecialValues specialValues, ItemData itemData, Character target, ref int __result)
        {
            if (!IsAuracurseSetCharges(specialValues) || target == null) return;
            ItemDamageContext ctx = ItemDamageContexts.Count > 0 ? ItemDamageContexts.Peek() : default(ItemDamageContext);
            ItemData source = itemData ?? ctx.ItemData ?? __instance;
            AuraCurseData gain = source == null ? null : source.AuraCurseSetted;
            if (gain == null) return;
            __result = Functions.FuncRoundToInt(target.GetAuraCharges(gain.Id) * specialValues.Multiplier);
        }

        /// <summary>
        /// Removes spaces and lower-cases but keeps '_' and '-', unlike Normalize: "Fire_Mage X"
        /// becomes "fire_magex". Null stays null.
        /// </summary>
        private static string NormalizeId(string s) { return s == null ? null : s.Replace(" ", "").ToLowerInvariant(); }

        private static string GetKey(object obj, Type type)
        {
            foreach (string name in new[] { "Id", "PackId", "TraitName", "SubClassName", "NPCName", "TierNum" })
            {
                MemberInfo m = FindMember(type, name);
                if (m == null)
                    continue;
                object v = GetMember(m, obj);
                if (v != null)
                {
                    string key = v.ToString();
                    if (type == typeof(SubClassData))
                        key = key.Replace(" ", "").ToLowerInvariant();
                    return key;
                }
            }
            return null;
        }

        /// <summary>
        /// ScriptableObject types must be created through ScriptableObject.CreateInstance; other
        /// types need a public parameterless constructor, otherwise Activator throws and the
        /// caller's catch handles it.
        /// </summary>
        private static object CreateInstance(Type type)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return ScriptableObject.CreateInstance(type);
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Post-processes an imported subclass: it is unblocked and marked as a main character, its
        /// secondary and third hero classes come from JSON (None when absent), SourceCharacterName
        /// is taken when given, and InitialUnlock mirrors AutoUnlock, false when missing.
        /// CardsSingularity comes from the vanilla subclass when the import has fewer than 15 or
        /// none. Then empty slots are filled from vanilla. An exception stops the remaining steps
        /// and is logged.
        /// </summary>
        private static void FixSubClassData(object obj, JObject json, object vanilla, string key)
        {
            try
            {
                SetMemberByName(obj, "Blocked", false);
                SetMemberByName(obj, "MainCharacter", true);
                ForceHeroClassFromJson(obj, json, "HeroClassSecondary");
                ForceHeroClassFromJson(obj, json, "HeroClassThird");
                string src = json.Value<string>("SourceCharacterName");
                if (!string.IsNullOrEmpty(src)) SetMemberByName(obj, "SourceCharacterName", src);
                JToken au = json.GetValue("AutoUnlock", StringComparison.OrdinalIgnoreCase);
                // AutoUnlock is converted from its text form: true and false in any case work,
                // while a number such as 1 throws and skips every step after this one.
                bool autoUnlock = au != null && au.Type != JTokenType.Null && Convert.ToBoolean(au.ToString());
                SetMemberByName(obj, "InitialUnlock", autoUnlock);
                object cards = GetMemberByName(obj, "CardsSingularity");
                ICollection cl = cards as ICollection;
                if ((cl == null || cl.Count < 15) && vanilla != null)
                {
                    object vc = GetMemberByName(vanilla, "CardsSingularity");
                    if (vc != null)
                        SetMemberByName(obj, "CardsSingularity", vc);
                }
                RestoreSubClassRefs(obj, vanilla);
                Dbg("FixSubClass " + key + ": blocked=false main=true unlock=" + autoUnlock +
                    " src=" + (json.Value<string>("SourceCharacterName") ?? "-"));
            }
            catch (Exception ex) { Dbg("FixSubClass " + key + ": " + ex.Message); }
        }

        /// <summary>
        /// Sets an enum member from the JSON property of the same name, parsed ignoring case; a
        /// missing or blank property becomes None, replacing any merged vanilla value. A non-enum
        /// member is left alone, and a parse failure is logged and leaves the member unchanged.
        /// </summary>
        private static void ForceHeroClassFromJson(object obj, JObject json, string memberName)
        {
            try
            {
                MemberInfo m = FindMember(obj.GetType(), memberName);
                if (m == null) return;
                Type t = GetMemberType(m);
                if (!t.IsEnum)
                    return;
                string raw = json.GetValue(memberName, StringComparison.OrdinalIgnoreCase)?.ToString();
                if (string.IsNullOrWhiteSpace(raw))
                    raw = "None";
                object value = Enum.Parse(t, raw, true);
                SetMember(m, obj, value);
                Dbg("FixSubClass " + memberName + "=" + value);
            }
            catch (Exception ex) { Dbg("FixSubClass " + memberName + ": " + ex.Message); }
        }

        /// <summary>
        /// Fills the subclass's null Item and nine trait slots from the vanilla subclass. Because
        /// this runs before ResolvePending, slots named by id in JSON are still null here and get
        /// the vanilla value first, which the later resolution overwrites when the id resolves.
        /// </summary>
        private static void RestoreSubClassRefs(object obj, object vanilla)
        {
            if (obj == null || vanilla == null) return;
            foreach (string name in new[] { "Item", "Trait0", "Trait1A", "Trait1B", "Trait2A", "Trait2B", "Trait3A", "Trait3B", "Trait4A", "Trait4B" })
            {
                if (GetMemberByName(obj, name) == null)
                {
                    object v = GetMemberByName(vanilla, name);
                    if (v != null)
                        SetMemberByName(obj, name, v);
                }
            }

            // Cards: when the import has no array or an empty one, the vanilla array object itself
            // is assigned. Otherwise entries are paired by index up to the shorter length, and an
            // imported entry without Card takes the vanilla entry's Card.
            object items = GetMemberByName(obj, "Cards");
            object refs = GetMemberByName(vanilla, "Cards");
            Array refArr = refs as Array;
            if (refArr == null)
                return;
            Array itemArr = items as Array;
            if (itemArr == null || itemArr.Length == 0)
            {
                SetMemberByName(obj, "Cards", refs);
                return;
            }
            int n = Math.Min(itemArr.Length, refArr.Length);
            for (int i = 0; i < n; i++)
            {
                object it = itemArr.GetValue(i);
                if (it == null) continue;
                if (GetMemberByName(it, "Card") != null) continue;
                object rf = refArr.GetValue(i);
                object cv = rf == null ? null : GetMemberByName(rf, "Card");
                if (cv != null)
                    SetMemberByName(it, "Card", cv);
            }
        }

        /// <summary>
        /// Sets the member that FindMember matches by normalized name; an unknown name does
        /// nothing.
        /// </summary>
        private static void SetMemberByName(object obj, string name, object value)
        {
            MemberInfo m = FindMember(obj.GetType(), name);
            if (m != null)
                SetMember(m, obj, value);
        }

        /// <summary>
        /// Reads the member matched by normalized name; an unknown name gives null, the same as a
        /// null value.
        /// </summary>
        private static object GetMemberByName(object obj, string name)
        {
            MemberInfo m = FindMember(obj.GetType(), name);
            return m == null ? null : GetMember(m, obj);
        }

        /// <summary>
        /// Invokes an Init method only when it takes no parameters; failures, including several
        /// Init overloads making the lookup ambiguous, are logged at debug level.
        /// </summary>
        private static void CallInit(object obj, Type type)
        {
            try
            {
                MethodInfo init = type.GetMethod("Init", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (init != null && init.GetParameters().Length == 0)
                    init.Invoke(obj, null);
            }
            catch (Exception ex) { Log.LogDebug("Init " + type.Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Fills members the JSON did not name from the vanilla object. The provided set uses
        /// normalized JSON names mapped through Aliases, so AutoUnlock counts as providing
        /// initialunlock. A member is copied only when the vanilla value is not null and the
        /// target's is null; value-type members box to non-null, so they are never copied and keep
        /// their constructed value. Per-member errors are ignored.
        /// </summary>
        private static void CopyMissingFields(object target, object vanilla, Type type, JObject json)
        {
            HashSet<string> provided = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty prop in json.Properties())
            {
                string k = Normalize(prop.Name);
                string a;
                if (Aliases.TryGetValue(k, out a))
                    k = a;
                provided.Add(k);
            }

            foreach (MemberInfo m in type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!(m is FieldInfo) && !(m is PropertyInfo p && p.CanWrite))
                    continue;
                if (provided.Contains(Normalize(m.Name)))
                    continue;
                try
                {
                    object vv = GetMember(m, vanilla);
                    if (vv == null)
                        continue;
                    if (GetMember(m, target) != null)
                        continue;
                    SetMember(m, target, vv);
                }
                catch { }
            }
        }

        /// <summary>
        /// Fills target's fields and writable properties from the JSON object, matching names after
        /// Normalize and ignoring case; when two members share a normalized name, the one listed
        /// last by GetMembers is used. An alias is tried only when no member has the JSON name
        /// itself. Unknown properties are ignored, null results leave the member as it was, and id
        /// references become Pending entries owned by target. A failing property is logged and
        /// skipped.
        /// </summary>
        private static void Populate(object target, JObject json, Type type)
        {
            Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (MemberInfo m in type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m is FieldInfo || (m is PropertyInfo p && p.CanWrite))
                    members[Normalize(m.Name)] = m;
            }

            foreach (JProperty prop in json.Properties())
            {
                string name = Normalize(prop.Name);
                string alias;
                if (!members.ContainsKey(name) && Aliases.TryGetValue(name, out alias))
                    name = alias;
                MemberInfo m;
                if (!members.TryGetValue(name, out m))
                    continue;
                Type targetType = GetMemberType(m);
                try
                {
                    object value = ConvertToken(prop.Value, targetType);
                    PendingMarker marker = value as PendingMarker;
                    if (marker != null)
                    {
                        // A single reference has no Ids list, so its own Id forms a one-element
                        // list.
                        foreach (string id in marker.Ids ?? new List<string> { marker.Id })
                            Pending.Add(new PendingReference { Target = target, Member = m, Id = id, IsList = marker.IsList, WantedType = marker.WantedType, Collected = marker.Collected });
                        continue;
                    }
                    if (value != null)
                        SetMember(m, target, value);
                }
                catch (Exception ex) { Log.LogDebug("Set " + type.Name + "." + m.Name + " from " + prop.Name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Converts one JSON value to targetType, returns a PendingMarker for ids to look up later,
        /// or null when nothing fits. Cases are tried in order: string, enum, integer and floating
        /// types, bool, collections, references given as strings, then JSON objects populated into
        /// a new instance.
        /// </summary>
        private static object ConvertToken(JToken token, Type targetType)
        {
            if (token == null || token.Type == JTokenType.Null) return null;

            if (targetType == typeof(string)) return token.ToString();
            // Enums parse by name ignoring case; a numeric string also parses to that numeric
            // value.
            if (targetType.IsEnum) return Enum.Parse(targetType, token.ToString(), true);
            // Numbers go through Convert, which rounds: 2.7 for an int member becomes 3.
            if (targetType == typeof(int) || targetType == typeof(short) || targetType == typeof(byte)) return Convert.ChangeType(token.ToObject<object>(), targetType);
            if (targetType == typeof(float)) return Convert.ToSingle(token.ToObject<object>());
            if (targetType == typeof(double)) return Convert.ToDouble(token.ToObject<object>());
            if (targetType == typeof(bool)) return Convert.ToBoolean(token.ToObject<object>());

            // Any enumerable except string is a collection, with the array element or first
            // generic argument as element type. A string holding JSON array text is parsed as that
            // array.
            if (typeof(IEnumerable).IsAssignableFrom(targetType) && targetType != typeof(string))
            {
                Type elemType = targetType.IsArray ? targetType.GetElementType() : targetType.GetGenericArguments().FirstOrDefault();
                JArray arr = token as JArray;
                if (arr == null && token.Type == JTokenType.String)
                {
                    string raw = token.ToString().Trim();
                    if (raw.StartsWith("[") || raw.StartsWith("{"))
                    {
                        try { arr = JToken.Parse(raw) as JArray; }
                        catch { }
                    }
                }
                // A single non-array value still fills a collection: a reference-typed element
                // becomes one pending id and an enum element a one-item list; anything else gives
                // null.
                if (arr == null)
                {
                    if (elemType != null && IsReferenceType(elemType))
                        return new PendingMarker { Id = token.ToString(), IsList = true, WantedType = elemType };
                    if (elemType != null && elemType.IsEnum)
                    {
                        IList listEnum = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType));
                        listEnum.Add(Enum.Parse(elemType, token.ToString(), true));
                        return listEnum;
                    }
                    return null;
                }

                // Each array element is converted on its own. Example: ["a", {...}] for a list of
                // objects builds the object and queues "a", so the result is a marker whose
                // Collected holds the built object.
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType));
                List<string> ids = new List<string>();
                foreach (JToken child in arr)
                {
                    object childValue = ConvertToken(child, elemType);
                    PendingMarker cp = childValue as PendingMarker;
                    if (cp != null) ids.Add(cp.Id);
                    else if (childValue != null) list.Add(childValue);
                }
                // Ids make the whole member pending; the elements already converted come first.
                if (ids.Count > 0) return new PendingMarker { IsList = true, WantedType = elemType, Ids = ids, Collected = list.Cast<object>().ToList() };
                // With no ids, arrays get a copy of the list and List<T> members the list itself.
                if (targetType.IsArray)
                {
                    Array arr2 = Array.CreateInstance(elemType, list.Count);
                    list.CopyTo(arr2, 0);
                    return arr2;
                }
                return list;
            }

            // References given as id strings, or as embedded JSON text
            if (IsReferenceType(targetType) && token.Type == JTokenType.String)
            {
                // Text that looks like inline JSON is parsed and converted; if that fails or only
                // yields a marker, the text is treated as an id.
                string raw = token.ToString().Trim();
                if (raw.StartsWith("{") || raw.StartsWith("["))
                {
                    try
                    {
                        JToken parsed = JToken.Parse(raw);
                        object obj = ConvertToken(parsed, targetType);
                        if (obj != null && !(obj is PendingMarker))
                            return obj;
                    }
                    catch { }
                }
                // The id keeps the token's untrimmed text.
                return new PendingMarker { Id = token.ToString(), IsList = false, WantedType = targetType };
            }

            // A nested JSON object becomes a new instance populated recursively; its own
            // references are queued with the nested object as their target.
            JObject jsonObj = token as JObject;
            if (jsonObj != null)
            {
                object obj = CreateInstance(targetType);
                if (obj != null)
                {
                    Populate(obj, jsonObj, targetType);
                    return obj;
                }
            }

            return null;
        }

        /// <summary>
        /// Class or interface types other than string; primitives, enums, structs and decimal count
        /// as values.
        /// </summary>
        private static bool IsReferenceType(Type t)
        {
            return !t.IsPrimitive && !t.IsEnum && t != typeof(string) && t != typeof(decimal) && !t.IsValueType;
        }

        /// <summary>
        /// Resolves every queued reference once all objects exist: audio, sprites and game objects
        /// by name through their resolvers, anything else through IdMap with a type check. An
        /// unresolved reference is skipped, leaving the member as it was. The queue is cleared
        /// afterwards, so each reference is tried once per import.
        /// </summary>
        private static void ResolvePending()
        {
            foreach (PendingReference r in Pending)
            {
                try
                {
                    object resolved;
                    if (r.WantedType == typeof(AudioClip))
                    {
                        resolved = ResolveAudio(r.Id);
                        if (resolved == null) continue;
                    }
                    else if (r.WantedType == typeof(Sprite))
                    {
                        resolved = ResolveSprite(r.Id);
                        if (resolved == null) continue;
                    }
                    else if (r.WantedType == typeof(GameObject))
                    {
                        resolved = FindGameObject(r.Id);
                        if (resolved == null) continue;
                    }
                    else
                    {
                        resolved = MapFind(r.Id, r.WantedType);
                        if (resolved == null) continue;
                        if (!r.WantedType.IsInstanceOfType(resolved)) continue;
                    }
                    Type memberType = GetMemberType(r.Member);
                    // Scalar members get the object directly; collection members are rebuilt below
                    // from what their references have gathered so far.
                    if (!r.IsList && !memberType.IsArray && !(memberType.IsGenericType && memberType.GetGenericTypeDefinition() == typeof(List<>)))
                    {
                        SetMember(r.Member, r.Target, resolved);
                        continue;
                    }
                    Type elemType = memberType.IsArray ? memberType.GetElementType() : memberType.GetGenericArguments().FirstOrDefault();
                    if (elemType == null) continue;
                    // References of one list member share Collected; each resolved one appends to
                    // it and rewrites the member with everything gathered so far. Example: ids
                    // ["a","b","c"] with b unknown leave the member [a] after a, unchanged at b,
                    // and [a,c] after c, following any elements converted directly.
                    List<object> targets = r.Collected ?? new List<object>();
                    // A resolved object that is itself a collection contributes each of its
                    // elements of the right type.
                    IEnumerable resolvedEnum = resolved as IEnumerable;
                    if (resolvedEnum != null && !(resolved is string))
                    {
                        foreach (object o in resolvedEnum)
                            if (o != null && elemType.IsInstanceOfType(o)) targets.Add(o);
                    }
                    else if (elemType.IsInstanceOfType(resolved)) targets.Add(resolved);
                    // Nothing of the element type gathered, so the member keeps its value.
                    if (targets.Count == 0) continue;
                    if (memberType.IsArray)
                    {
                        Array arr = Array.CreateInstance(elemType, targets.Count);
                        for (int i = 0; i < targets.Count; i++) arr.SetValue(targets[i], i);
                        SetMember(r.Member, r.Target, arr);
                    }
                    else
                    {
                        IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType));
                        foreach (object t in targets) list.Add(t);
                        SetMember(r.Member, r.Target, list);
                    }
                }
                catch (Exception ex) { Log.LogDebug("Resolve " + r.Id + ": " + ex.Message); }
            }
            Pending.Clear();
        }

        // Writes the id map into the Globals dictionaries: new ids are added, overridden
        // objects replace the existing entries; then the runtime copies are rebuilt.
        private static void Inject(List<KeyValuePair<string, object>> overridden = null)
        {
            Globals g = Globals.Instance;
            if (g == null) { Log.LogWarning("Globals.Instance is null, injection skipped"); return; }

            // Imported objects grouped by exact type and id, so an IdMap entry counts as an
            // override only when it is the very object imported for that id.
            Dictionary<Type, Dictionary<string, object>> overriddenByType = new Dictionary<Type, Dictionary<string, object>>();
            foreach (KeyValuePair<string, object> kv in overridden ?? _overriddenNonCards)
            {
                Type t = kv.Value.GetType();
                Dictionary<string, object> byId;
                if (!overriddenByType.TryGetValue(t, out byId))
                {
                    byId = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    overriddenByType[t] = byId;
                }
                byId[kv.Key] = kv.Value;
            }

            // For each object in IdMap whose type is in TypeToGlobalField: an existing key is kept
            // unless this object overrides it, an override is written through the indexer, and a
            // missing key is added. Vanilla objects under their existing keys are therefore
            // skipped. Methods are found by reflection because each dictionary has its own generic
            // type.
            foreach (KeyValuePair<string, List<object>> entry in IdMap)
            {
                foreach (object value in entry.Value)
                {
                    Type t = value.GetType();
                    string fieldName;
                    if (!TypeToGlobalField.TryGetValue(t, out fieldName))
                        continue;
                    try
                    {
                        FieldInfo field = typeof(Globals).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (field == null) continue;
                        object dict = field.GetValue(g);
                        if (dict == null) continue;
                        MethodInfo contains = dict.GetType().GetMethod("ContainsKey", BindingFlags.Instance | BindingFlags.Public);
                        Dictionary<string, object> byId;
                        bool isOverride = overriddenByType.TryGetValue(t, out byId) && byId.ContainsKey(entry.Key) && byId[entry.Key] == value;
                        // A dictionary type without ContainsKey falls through to Add.
                        if (contains != null && (bool)contains.Invoke(dict, new object[] { entry.Key }) && !isOverride) continue;
                        if (isOverride)
                        {
                            MethodInfo indexer = dict.GetType().GetMethod("set_Item", BindingFlags.Instance | BindingFlags.Public);
                            if (indexer != null)
                            {
                                indexer.Invoke(dict, new object[] { entry.Key, value });
                                continue;
                            }
                        }
                        MethodInfo add = dict.GetType().GetMethod("Add", BindingFlags.Instance | BindingFlags.Public);
                        if (add == null) continue;
                        add.Invoke(dict, new object[] { entry.Key, value });
                    }
                    catch (Exception ex) { Log.LogDebug("Inject " + entry.Key + ": " + ex.Message); }
                }
            }

            // With the source dictionaries changed, the runtime ones are rebuilt: traits through
            // the game's CreateTraitClones followed by the mod trait texts, subclasses as fresh
            // clones, auras, curses and NPCs by copying entries.
            try
            {
                g.CreateTraitClones();
                ApplyModTraitTexts();
                Log.LogDebug("Rebuilt _Traits via CreateTraitClones");
            }
            catch (Exception ex) { Log.LogDebug("CreateTraitClones: " + ex.Message); }
            RebuildRuntime(g, "_SubClassSource", "_SubClass", true);
            CopySourceToRuntime(g, "_AurasCursesSource", "_AurasCurses");
            CopySourceToRuntime(g, "_NPCsSource", "_NPCs");
        }

        /// <summary>
        /// Clears the runtime dictionary and refills it from the source; with instantiate set,
        /// Unity objects are cloned with Object.Instantiate so runtime changes do not reach the
        /// source objects, while other values are shared. Fields are looked up among non-public
        /// members only, and any missing piece or null dictionary returns without changes.
        /// </summary>
        private static void RebuildRuntime(Globals g, string sourceField, string runtimeField, bool instantiate)
        {
            try
            {
                FieldInfo fSource = typeof(Globals).GetField(sourceField, BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo fRuntime = typeof(Globals).GetField(runtimeField, BindingFlags.Instance | BindingFlags.NonPublic);
                if (fSource == null || fRuntime == null) return;
                IDictionary source = (IDictionary)fSource.GetValue(g);
                if (source == null) return;
                IDictionary runtime = (IDictionary)fRuntime.GetValue(g);
                if (runtime == null) return;
                runtime.Clear();
                foreach (DictionaryEntry e in source)
                {
                    UnityEngine.Object uo = instantiate ? e.Value as UnityEngine.Object : null;
                    runtime[e.Key] = (object)uo != null ? UnityEngine.Object.Instantiate(uo) : e.Value;
                }
            }
            catch (Exception ex) { Log.LogDebug("Rebuild " + sourceField + "->" + runtimeField + ": " + ex.Message); }
        }

        /// <summary>
        /// Adds or overwrites each source entry in the runtime dictionary by reference, leaving
        /// runtime entries absent from the source in place.
        /// </summary>
        private static void CopySourceToRuntime(Globals g, string sourceField, string runtimeField)
        {
            try
            {
                FieldInfo fSource = typeof(Globals).GetField(sourceField, BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo fRuntime = typeof(Globals).GetField(runtimeField, BindingFlags.Instance | BindingFlags.NonPublic);
                if (fSource == null || fRuntime == null) return;
                IDictionary source = (IDictionary)fSource.GetValue(g);
                IDictionary runtime = (IDictionary)fRuntime.GetValue(g);
                if (source == null || runtime == null) return;
                foreach (DictionaryEntry e in source) runtime[e.Key] = e.Value;
            }
            catch (Exception ex) { Log.LogDebug("Copy " + sourceField + "->" + runtimeField + ": " + ex.Message); }
        }

        // Reference lookup for the card importer: embedded item JSON, then the id map,
        // then the Globals lookups for auras/curses and items.
        private static object ResolveAnyReference(string id, Type wanted)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Item references given as inline JSON text become embedded items, cached by the exact
            // untrimmed text so repeated references share one object; text that parses to an
            // array, or fails to parse, gives null.
            if (wanted == typeof(ItemData))
            {
                string trimmed = id.Trim();
                if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
                {
                    try
                    {
                        ItemData cached;
                        if (EmbeddedItemsByJson.TryGetValue(id, out cached)) return cached;
                        JObject json = JToken.Parse(trimmed) as JObject;
                        if (json == null) return null;
                        ItemData item = ParseEmbeddedItem(json);
                        EmbeddedItemsByJson[id] = item;
                        return item;
                    }
                    catch (Exception ex)
                    {
                        Dbg("EmbeddedItem parse failed: " + ex.Message);
                        return null;
                    }
                }
            }
            // Other lookups go to IdMap, whose type-less fallback may return an object of another
            // type, then to the Globals getters for auras, curses and items.
            object found = MapFind(id, wanted);
            if (found != null) return found;
            Globals g = Globals.Instance;
            if (g == null || wanted == null) return null;
            try
            {
                if (wanted == typeof(AuraCurseData)) return g.GetAuraCurseData(id);
                if (wanted == typeof(ItemData)) return g.GetItemData(id);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds an ItemData from inline JSON. Card fields are kept out of Populate and queued in
        /// PendingEmbeddedItemRefs, since cards may not be built yet. Id comes from ID or Id,
        /// Activation is set as an enum explicitly, and ItemSound and SpriteBossDrop are resolved
        /// at once when found. Only items with an id go into EmbeddedItems and so reach IdMap and
        /// Globals; others exist only in the references to them.
        /// </summary>
        private static ItemData ParseEmbeddedItem(JObject json)
        {
            ItemData item = CreateInstance(typeof(ItemData)) as ItemData;
            if (item == null) return null;
            JObject fields = new JObject();
            foreach (JProperty prop in json.Properties())
            {
                if (prop.Name.Equals("CardToGain", StringComparison.OrdinalIgnoreCase) || prop.Name.Equals("CardToGainList", StringComparison.OrdinalIgnoreCase))
                    continue;
                fields.Add(prop.Name, prop.Value.DeepClone());
            }
            Populate(item, fields, typeof(ItemData));

            string id = json.Value<string>("ID") ?? json.Value<string>("Id");
            if (!string.IsNullOrEmpty(id)) SetMemberByName(item, "Id", id);

            string activation = json.Value<string>("Activation");
            if (!string.IsNullOrEmpty(activation))
            {
                try
                {
                    MemberInfo m = FindMember(typeof(ItemData), "Activation");
                    if (m != null && GetMemberType(m).IsEnum) SetMember(m, item, Enum.Parse(GetMemberType(m), activation, true));
                    Dbg("EmbeddedItem " + id + ": Activation=" + activation);
                }
                catch (Exception ex) { Dbg("EmbeddedItem " + id + ": Activation FAILED: " + ex.Message); }
            }

            string sound = json.Value<string>("ItemSound");
            if (!string.IsNullOrEmpty(sound))
            {
                AudioClip clip = ResolveAudio(sound);
                if (clip != null) SetMemberByName(item, "ItemSound", clip);
            }

            string bossDrop = json.Value<string>("SpriteBossDrop");
            if (!string.IsNullOrEmpty(bossDrop))
            {
                Sprite sp = ResolveSprite(bossDrop);
                if (sp != null) SetMemberByName(item, "SpriteBossDrop", sp);
            }

            string single = json.Value<string>("CardToGain");
            string[] listIds = null;
            JArray arr = json.GetValue("CardToGainList", StringComparison.OrdinalIgnoreCase) as JArray;
            // Empty strings in CardToGainList are dropped before resolution.
            if (arr != null) listIds = arr.Select(t => t.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            PendingEmbeddedItemRefs.Add(new PendingEmbeddedItemRef { Item = item, SingleId = string.IsNullOrEmpty(single) ? null : single, ListIds = listIds });
            if (!string.IsNullOrEmpty(id)) EmbeddedItems.Add(new KeyValuePair<string, ItemData>(id, item));
            Dbg("EmbeddedItem " + id + ": parsed, cards=" + (listIds == null ? 0 : listIds.Length));
            return item;
        }

        /// <summary>
        /// Links embedded items to their cards after all cards are in IdMap. A single CardToGain is
        /// set only when found; CardToGainList is rebuilt as a new instance of the member's type
        /// holding the found cards in order, and is assigned even when none were found. Missing ids
        /// are skipped, and the queue is cleared at the end.
        /// </summary>
        private static void ResolveEmbeddedItemRefs()
        {
            MemberInfo listMember = FindMember(typeof(ItemData), "CardToGainList");
            Type listType = listMember == null ? null : GetMemberType(listMember);
            foreach (PendingEmbeddedItemRef r in PendingEmbeddedItemRefs)
            {
                try
                {
                    string itemId = r.Item != null ? GetMemberByName(r.Item, "Id") as string : null;
                    if (!string.IsNullOrEmpty(r.SingleId))
                    {
                        object card = MapFind(r.SingleId, typeof(CardDataNew));
                        if (card != null) SetMemberByName(r.Item, "CardToGain", card);
                    }
                    if (r.ListIds != null && listType != null)
                    {
                        IList list = (IList)Activator.CreateInstance(listType);
                        int linked = 0;
                        foreach (string cardId in r.ListIds)
                        {
                            object card = MapFind(cardId, typeof(CardDataNew));
                            if (card == null) continue;
                            list.Add(card);
                            linked++;
                        }
                        SetMemberByName(r.Item, "CardToGainList", list);
                        Dbg("EmbeddedItem " + itemId + ": CardToGainList linked " + linked + "/" + r.ListIds.Length);
                    }
                }
                catch (Exception ex) { Dbg("EmbeddedItem ref resolve failed: " + ex.Message); }
            }
            PendingEmbeddedItemRefs.Clear();
        }

        // Adds the injected cards to the energy-cost map and the per-class, per-type and
        // not-upgraded card lists.
        private static void RegisterCardCategories(Globals g, List<KeyValuePair<string, CardDataNew>> builtCards, IDictionary rt)
        {
            // Category dictionaries are found by field name up the type chain; a missing one is
            // skipped for every card.
            FieldInfo fClass = FindField(typeof(Globals), "_CardListByClass");
            FieldInfo fType = FindField(typeof(Globals), "_CardListByType");
            FieldInfo fNotUpC = FindField(typeof(Globals), "_CardListNotUpgradedByClass");
            FieldInfo fByCT = FindField(typeof(Globals), "_CardListByClassType");
            FieldInfo fCost = FindField(typeof(Globals), "_CardEnergyCost");
            FieldInfo fNotUp = FindField(typeof(Globals), "_CardListNotUpgraded");
            IDictionary byClass = fClass == null ? null : fClass.GetValue(g) as IDictionary;
            IDictionary byType = fType == null ? null : fType.GetValue(g) as IDictionary;
            IDictionary notUpC = fNotUpC == null ? null : fNotUpC.GetValue(g) as IDictionary;
            IDictionary byCT = fByCT == null ? null : fByCT.GetValue(g) as IDictionary;
            IDictionary cost = fCost == null ? null : fCost.GetValue(g) as IDictionary;
            List<string> notUp = fNotUp == null ? null : fNotUp.GetValue(g) as List<string>;
            // For each imported card's runtime object: the energy cost is set, the id joins its
            // class list, the not-upgraded lists when CardUpgraded is No, and for each of its card
            // types the type list and the "<class>_<type>" list. Contains checks keep ids unique
            // when a card already listed is imported again.
            foreach (KeyValuePair<string, CardDataNew> entry in builtCards)
            {
                CardRealtimeData crd = rt[entry.Key] as CardRealtimeData;
                if (crd == null) continue;
                try
                {
                    object cls = crd.CardClass;
                    string cid = crd.Id;
                    if (cost != null) cost[cid] = crd.EnergyCost;
                    if (byClass != null)
                    {
                        if (!byClass.Contains(cls)) byClass[cls] = new List<string>();
                        List<string> lst = (List<string>)byClass[cls];
                        if (!lst.Contains(cid)) lst.Add(cid);
                    }
                    if (crd.CardUpgraded == CardUpgraded.No)
                    {
                        if (notUpC != null)
                        {
                            if (!notUpC.Contains(cls)) notUpC[cls] = new List<string>();
                            List<string> lst = (List<string>)notUpC[cls];
                            if (!lst.Contains(cid)) lst.Add(cid);
                        }
                        if (notUp != null && !notUp.Contains(cid)) notUp.Add(cid);
                    }
                    foreach (Enums.CardType ct in crd.GetCardTypes())
                    {
                        if (byType != null)
                        {
                            if (!byType.Contains(ct)) byType[ct] = new List<string>();
                            List<string> lst = (List<string>)byType[ct];
                            if (!lst.Contains(cid)) lst.Add(cid);
                        }
                        if (byCT != null)
                        {
                            string k = crd.CardClass.ToString() + "_" + ct.ToString();
                            if (!byCT.Contains(k)) byCT[k] = new List<string>();
                            List<string> lst = (List<string>)byCT[k];
                            if (!lst.Contains(cid)) lst.Add(cid);
                        }
                    }
                }
                catch (Exception ex) { Dbg("CardCategory " + entry.Key + ": " + ex.Message); }
            }
            // The flat not-upgraded list is sorted once after all additions.
            if (notUp != null) notUp.Sort();
        }

        /// <summary>
        /// Info line with each imported subclass's Trait0 id, or null, for checking subclass
        /// merges.
        /// </summary>
        private static void LogSubClassTrait0(List<KeyValuePair<string, object>> overridden)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, object> kv in overridden)
                {
                    SubClassData sc = kv.Value as SubClassData;
                    if (sc == null)
                        continue;
                    sb.Append(sc.SubClassName ?? kv.Key).Append("=").Append(sc.Trait0 == null ? "null" : sc.Trait0.Id).Append("; ");
                }
                if (sb.Length > 0)
                    Log.LogInfo("[SubClass] Trait0: " + sb);
            }
            catch (Exception ex) { Dbg("LogSubClassTrait0: " + ex.Message); }
        }

        // === Trait0 slot migration ==========================================
        // When a trait without a level in the hero's subclass is assigned, a slot-0 trait
        // left over from an old save is cleared, unless it is one of the subclass's own traits.
        private static void HeroAssignTraitPrefix(Hero __instance, string traitName)
        {
            try
            {
                if (__instance == null || string.IsNullOrEmpty(traitName)) return;
                string[] traits = __instance.Traits; // Trait0, 1A,1B, 2A,2B, 3A,3B, 4A,4B
                if (traits == null || traits.Length == 0) return;
                SubClassData sc = __instance.HeroData != null ? __instance.HeroData.HeroSubClass : null;
                if (sc == null || sc.Trait0 == null) return;
                // Acts only when the trait being assigned has level 0 in the subclass, the
                // subclass has a Trait0, and slot 0 holds a non-empty id that is neither that
                // Trait0 nor any of the subclass's nine trait ids. Example: Trait0 "a", slot 0
                // "old" not among the subclass traits, assigning a level-0 trait: slot 0 becomes
                // empty and the count rises by one.
                if (sc.GetTraitLevel(traitName) != 0) return;   // a real level exists; do not touch
                string mounted = sc.Trait0.Id;
                string garbage = traits[0];
                if (string.IsNullOrEmpty(garbage) || garbage == mounted) return;
                if (SubClassHasTrait(sc, garbage)) return;      // never steal a real trait from its own slot
                // Writes into the array returned by Traits before the game's AssignTrait runs; the
                // log line names the old id and the subclass's Trait0 id.
                traits[0] = "";
                traitMigrations++;
                Log.LogInfo("[TraitFix] " + __instance.SubclassName + ": slot0 '" + garbage + "' -> '" + mounted + "' " +
                    "(旧存档残留，已重挂; total=" + traitMigrations + ")");
            }
            catch (Exception ex) { Dbg("HeroAssignTraitPrefix: " + ex.Message); }
        }

        /// <summary>
        /// Compares id against the nine trait slots, ignoring case and skipping empty slots.
        /// </summary>
        private static bool SubClassHasTrait(SubClassData sc, string id)
        {
            TraitData[] slots = { sc.Trait0, sc.Trait1A, sc.Trait1B, sc.Trait2A, sc.Trait2B, sc.Trait3A, sc.Trait3B, sc.Trait4A, sc.Trait4B };
            foreach (TraitData t in slots)
                if (t != null && string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // --- Scene, town and cache timing ---
        private static readonly Stopwatch SceneClock = new Stopwatch();
        /// <summary>
        /// Scene requested by the last ChangeScene call, shown in OnSceneLoaded's log.
        /// </summary>
        private static string sceneChangeTarget = "";
        /// <summary>
        /// AppClock time at TownManager.Start entry, -1 outside that call.
        /// </summary>
        private static long townStartMs = -1;
        /// <summary>
        /// Last load time per scene name, in ms.
        /// </summary>
        private static readonly Dictionary<string, long> SceneTimes = new Dictionary<string, long>();
        /// <summary>
        /// AppClock time at LoadScene(string) entry, -1 outside that call.
        /// </summary>
        private static long loadSceneStartMs = -1;

        /// <summary>
        /// Starts SceneClock at each ChangeScene request.
        /// </summary>
        private static void ChangeScenePrefix(string scene) { sceneChangeTarget = scene; SceneClock.Restart(); }
        /// <summary>
        /// Logs the time since the last ChangeScene and stops the clock, so only the first scene
        /// loaded after each request is timed; loads without a request are ignored.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!SceneClock.IsRunning) return;
            long ms = SceneClock.ElapsedMilliseconds;
            SceneClock.Stop();
            SceneTimes[scene.name] = ms;
            Log.LogInfo("[Timing] scene '" + scene.name + "' loaded in " + ms + "ms (requested '" + sceneChangeTarget + "')");
        }
        /// <summary>
        /// Marks the synchronous load start and, during a scene change, logs the time spent before
        /// LoadScene was reached.
        /// </summary>
        private static void LoadScenePrefix(string sceneName)
        {
            loadSceneStartMs = AppClock.ElapsedMilliseconds;
            if (SceneClock.IsRunning) Log.LogInfo("[Timing] pre-load '" + sceneName + "' (unload+frames): " + SceneClock.ElapsedMilliseconds + "ms");
        }
        /// <summary>
        /// Logs the synchronous LoadScene duration; resetting to -1 makes a postfix without a
        /// matching prefix do nothing.
        /// </summary>
        private static void LoadScenePostfix(string sceneName)
        {
            if (loadSceneStartMs < 0) return;
            Log.LogInfo("[Timing] sync LoadScene('" + sceneName + "'): " + (AppClock.ElapsedMilliseconds - loadSceneStartMs) + "ms");
            loadSceneStartMs = -1;
        }
        private static void TownStartPrefix() { townStartMs = AppClock.ElapsedMilliseconds; }
        private static void TownStartPostfix() { if (townStartMs < 0) return; Log.LogInfo("[Timing] town init: " + (AppClock.ElapsedMilliseconds - townStartMs) + "ms"); townStartMs = -1; }
        /// <summary>
        /// The cache postfixes only log during a running scene change, showing the time since that
        /// change began.
        /// </summary>
        private static void CleanCardsPostfix() { if (!SceneClock.IsRunning) return; Log.LogInfo("[Timing] CleanInstantiatedCardData: " + SceneClock.ElapsedMilliseconds + "ms"); }
        private static void ReleaseCachePostfix() { if (!SceneClock.IsRunning) return; Log.LogInfo("[Timing] ReleaseCache: " + SceneClock.ElapsedMilliseconds + "ms"); }

        // Sprite lookup: indexed sprites first, then the Resources folders.
        private static Sprite ResolveSprite(string id)
        {
            // Indexed sprites first, ignoring case; then Resources paths Sprites/<id>, Cards/<id>,
            // Sprites/Cards/<id> and <id>, first hit wins. Resource hits are not added to the
            // index.
            if (string.IsNullOrEmpty(id)) return null;
            Sprite s;
            if (SpriteByName.TryGetValue(id, out s)) return s;
            try
            {
                string[] folders = new[] { "Sprites", "Cards", "Sprites/Cards", "" };
                foreach (string f in folders)
                {
                    Sprite sp = Resources.Load<Sprite>(string.IsNullOrEmpty(f) ? id : f + "/" + id);
                    if (sp != null) return sp;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Audio lookup through the Resources paths Audio/&lt;id&gt;, Sounds/&lt;id&gt;,
        /// Audio/Sounds/&lt;id&gt; and &lt;id&gt;, first hit wins, with no index or cache.
        /// </summary>
        private static AudioClip ResolveAudio(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                string[] folders = new[] { "Audio", "Sounds", "Audio/Sounds", "" };
                foreach (string f in folders)
                {
                    AudioClip c = Resources.Load<AudioClip>(string.IsNullOrEmpty(f) ? id : f + "/" + id);
                    if (c != null) return c;
                }
            }
            catch { }
            return null;
        }

        // ---------- card reference resolution ----------

        private static void ResolveCardReferences()
        {
            // Upgrade-to-rare links recorded by CardImporter: both cards must be in IdMap, and the
            // rare card is written into the non-public upgrade.upgradesToRare field when that
            // field's type accepts it.
            int rare = 0;
            foreach (KeyValuePair<string, string> kv in CardImporter.PendingRareLinks)
            {
                try
                {
                    CardDataNew from = MapFind(kv.Key, typeof(CardDataNew)) as CardDataNew;
                    CardDataNew rareCard = MapFind(kv.Value, typeof(CardDataNew)) as CardDataNew;
                    if (from == null || rareCard == null) continue;
                    FieldInfo fUp = FindField(from.GetType(), "upgrade");
                    object up = fUp == null ? null : fUp.GetValue(from);
                    FieldInfo fRare = up == null ? null : FindField(up.GetType(), "upgradesToRare");
                    if (fRare != null && fRare.FieldType.IsInstanceOfType(rareCard))
                    {
                        fRare.SetValue(up, rareCard);
                        rare++;
                    }
                }
                catch (Exception ex) { Log.LogDebug("RareLink " + kv.Key + "->" + kv.Value + ": " + ex.Message); }
            }

            // Add-card lists: ids are resolved in order and missing ones dropped; the resulting
            // array is assigned even when partial, but only a fully linked list counts toward
            // listLinked. Example: three ids with two found give a two-card array and no count.
            int listLinked = 0;
            foreach (KeyValuePair<string, string[]> kv in CardImporter.PendingAddCardLists)
            {
                try
                {
                    CardDataNew frm = MapFind(kv.Key, typeof(CardDataNew)) as CardDataNew;
                    if (frm == null) continue;
                    FieldInfo fM = FindField(frm.GetType(), "cardManagement");
                    object mg = fM == null ? null : fM.GetValue(frm);
                    FieldInfo fL = mg == null ? null : FindField(mg.GetType(), "addCardList");
                    if (fL == null) continue;
                    List<CardDataNew> lst = new List<CardDataNew>();
                    foreach (string id in kv.Value)
                    {
                        CardDataNew c = MapFind(id, typeof(CardDataNew)) as CardDataNew;
                        if (c != null) lst.Add(c);
                    }
                    CardDataNew[] arr = lst.ToArray();
                    if (fL.FieldType.IsInstanceOfType(arr)) fL.SetValue(mg, arr);
                    if (lst.Count == kv.Value.Length) listLinked++;
                    Dbg("AddCardList " + kv.Key + ": linked " + lst.Count + "/" + kv.Value.Length + " [" + string.Join(",", kv.Value) + "]");
                }
                catch (Exception ex) { Log.LogDebug("AddCardList " + kv.Key + ": " + ex.Message); }
            }
            Dbg("ResolveCardReferences: linked " + rare + "/" + CardImporter.PendingRareLinks.Count + " upgradesToRare, " + listLinked + "/" + CardImporter.PendingAddCardLists.Count + " addCardList");
        }

        /// <summary>
        /// Walks base types because GetField on a derived type does not return private fields
        /// declared in its base classes.
        /// </summary>
        private static FieldInfo FindField(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f;
            }
            return null;
        }

        // ---------- card injection (direct connection to the new card model) ----------

        private static void InjectCards(Globals g, List<KeyValuePair<string, CardDataNew>> builtCards)
        {
            if (g == null || builtCards == null || builtCards.Count == 0) return;
            try
            {
                FieldInfo fSrc = typeof(Globals).GetField("_CardsSource", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo fRt = typeof(Globals).GetField("_Cards", BindingFlags.Instance | BindingFlags.NonPublic);
                IDictionary src = fSrc == null ? null : fSrc.GetValue(g) as IDictionary;
                IDictionary rt = fRt == null ? null : fRt.GetValue(g) as IDictionary;
                if (src == null || rt == null) { Dbg("InjectCards: source/runtime dict missing"); return; }

                int added = 0, replaced = 0;
                // The aura and curse name map is built before any description is rebuilt, since
                // ForceRebuildDescription and the SetDescriptionNew postfix read it.
                BuildCurseNameMap(g);
                foreach (KeyValuePair<string, CardDataNew> kv in builtCards)
                {
                    string id = kv.Key;
                    try
                    {
                        // A card is new when its file id is not a key of _CardsSource; only new
                        // cards get their empty collections seeded.
                        bool isNewCard = !src.Contains(id);
                        EnsureCardSafe(kv.Value, isNewCard);
                        // Each definition gets a fresh runtime object, replacing any existing one
                        // under the same id in both dictionaries.
                        CardRealtimeData crd = new CardRealtimeData(kv.Value, id);
                        if (src.Contains(id)) replaced++; else added++;
                        src[id] = kv.Value;
                        rt[id] = crd;
                        LocalizeCard(crd);
                        if (id == "blizzard" || id == "fireball" || id == "formulateplan" || id == "reconnoiter")
                        {
                            DescriptionData d = kv.Value.Description;
                            UpgradeData u = kv.Value.Upgrade;
                            Dbg("SAMPLE " + id + ": srcName='" + kv.Value.CardName + "' srcSprite='" + (d != null && d.Sprite != null ? d.Sprite.name : "NULL") +
                                "' rtName='" + crd.CardName + "' rtSprite='" + (crd.Sprite != null ? crd.Sprite.name : "NULL") +
                                "' dmg=" + (kv.Value.Damage == null ? "NULL" : kv.Value.Damage.Count.ToString()) +
                                " rare=" + (u != null && u.UpgradesToRare != null ? u.UpgradesToRare.Id : "NULL"));
                        }
                        if (id.StartsWith("elementalproliferation", StringComparison.OrdinalIgnoreCase) ||
                            id.StartsWith("deathsembrace", StringComparison.OrdinalIgnoreCase) ||
                            id.StartsWith("fieryarrow", StringComparison.OrdinalIgnoreCase) ||
                            id.StartsWith("frostarrow", StringComparison.OrdinalIgnoreCase) ||
                            id.StartsWith("electricarrow", StringComparison.OrdinalIgnoreCase) ||
                            id.StartsWith("fieryshots", StringComparison.OrdinalIgnoreCase))
                        {
                            object fl = GetMemberByName(crd, "flags");
                            int flv = -1;
                            try { if (fl != null) flv = Convert.ToInt32(fl); } catch { }
                            Dbg("CARDSTATE " + id + ": flags=" + flv + " innate=" + (flv >= 0 && (flv & 2) != 0) + " " +
                                "vanish=" + (flv >= 0 && (flv & 1) != 0) + " sprite=" + (crd.Sprite == null ? "NULL" : crd.Sprite.name) + " " +
                                "notes=" + (crd.KeyNotes == null ? -1 : crd.KeyNotes.Count));
                        }
                    }
                    catch (Exception ex)
                    {
                        Dbg("InjectCards card '" + id + "' FAILED: " + ex.Message);
                    }
                }
                Dbg("InjectCards: added " + added + " new cards, overwrote " + replaced + " vanilla cards");

                // PostInit and description rebuild only for the imported cards.
                foreach (KeyValuePair<string, CardDataNew> kv in builtCards)
                {
                    // Runs only after every imported card is in both dictionaries; a PostInit
                    // failure is logged and the description is still rebuilt.
                    CardRealtimeData crd = rt[kv.Key] as CardRealtimeData;
                    if (crd != null)
                    {
                        try { crd.PostInit(); }
                        catch (Exception ex) { Log.LogDebug("Card PostInit " + kv.Key + ": " + ex.Message); }
                        ForceRebuildDescription(crd);
                        if (kv.Key == "blizzard" || kv.Key == "blizzarda")
                            Dbg("DESC " + kv.Key + ": name='" + crd.CardName + "' from='" + crd.UpgradedFrom + "' text='" + (crd.DescriptionNormalized ?? "").Replace("\n", " ") + "'");
                    }
                }
                Dbg("descriptions force-rebuilt");
                foreach (string id in new[] { "yinritual", "yangritual", "arcaneconduit", "enchantarrows",
                        "elementalproliferation", "elementalproliferationa", "elementalproliferationb",
                        "deathsembrace", "deathsembracea", "deathsembraceb",
                        "fieryarrow", "frostarrow", "electricarrow", "fieryshots" })
                {
                    // The IDictionary indexer gives null for a missing key, so absent ids are
                    // skipped.
                    CardRealtimeData crd = rt[id] as CardRealtimeData;
                    if (crd != null)
                    {
                        ItemData it = crd.ItemEnchantment;
                        Dbg("ENCH " + id + ": item=" + (it == null ? "NULL" : it.Id) + " ench=" + (it != null && it.IsEnchantment) + " " +
                            "act=" + (it == null ? "-" : it.Activation.ToString()) + " set=" + (it?.AuraCurseSetted == null ? "-" : it.AuraCurseSetted.Id) + " " +
                            "gain=" + (it?.AuracurseGain1 == null ? "-" : it.AuracurseGain1.Id) + " bonus=" + (it?.AuracurseBonus1 == null ? "-" : it.AuracurseBonus1.Id) + " " +
                            "uses=" + (it == null ? -1 : it.DestroyAfterUses) + " notes=" + (crd.KeyNotes == null ? -1 : crd.KeyNotes.Count));
                    }
                }
                // register the cards in the category lists
                RegisterCardCategories(g, builtCards, rt);
            }
            catch (Exception ex)
            {
                Dbg("InjectCards EXCEPTION: " + ex);
            }
        }

        // Fills null composite members, the add-card list and the description argument
        // arrays with empty instances; new cards also get their null collections seeded.
        private static void EnsureCardSafe(CardDataNew card, bool isNewCard = false)
        {
            if (card == null) return;
            // Composite members of the card by non-public field name; each null one gets a new
            // instance of its field type, and a type that cannot be constructed that way leaves
            // the field null without a log.
            string[] composites =
            {
                "upgrade", "description", "targetData", "repeatCast", "cardManagement", "inGameEffects",
                "heal", "auras", "sounds", "petData", "auraCurseDispels", "copyAurasData",
                "parodyData", "summon", "echoData", "selfHealthLoss", "cardSpecialValue"
            };
            foreach (string cname in composites)
            {
                try
                {
                    FieldInfo f = FindField(card.GetType(), cname);
                    if (f == null || f.GetValue(card) != null) continue;
                    f.SetValue(card, Activator.CreateInstance(f.FieldType));
                }
                catch { }
            }
            try
            {
                // An existing cardManagement without addCardList gets an empty array.
                FieldInfo fM = FindField(card.GetType(), "cardManagement");
                object mg = fM == null ? null : fM.GetValue(card);
                if (mg != null)
                {
                    FieldInfo fA = FindField(mg.GetType(), "addCardList");
                    if (fA != null && fA.GetValue(mg) == null) fA.SetValue(mg, new CardDataNew[0]);
                }
            }
            catch { }
            try
            {
                // The three description argument arrays become empty arrays when null.
                FieldInfo fD = FindField(card.GetType(), "description");
                object dd = fD == null ? null : fD.GetValue(card);
                if (dd != null)
                {
                    foreach (string argName in new[] { "preDescriptionArgs", "descriptionArgs", "postDescriptionArgs" })
                    {
                        FieldInfo fa = FindField(dd.GetType(), argName);
                        if (fa != null && fa.GetValue(dd) == null) fa.SetValue(dd, new string[0]);
                    }
                }
            }
            catch (Exception ex) { Dbg("EnsureCardSafe description args: " + ex.Message); }
            // Only new cards are walked deeply; overridden vanilla cards keep their nested nulls.
            if (isNewCard)
            {
                try
                {
                    int seeded = SeedEmptyCollections(card);
                    if (seeded > 0) Dbg("SeedEmptyCollections " + card.Id + ": seeded " + seeded + " SpecialValueData");
                }
                catch (Exception ex) { Dbg("EnsureCardSafe collections: " + ex.Message); }
            }
        }

        // Walks the card's own data objects and fills null array and List<T> fields with
        // empty ones and null SpecialValueData fields with new instances; returns the
        // number of SpecialValueData instances created.
        private static int SeedEmptyCollections(object root)
        {
            // Breadth-first walk from the card over instance fields, skipping objects already
            // visited. Null fields are filled: SpecialValueData with a new, counted instance,
            // arrays with empty arrays, List`1 types with an empty List<T>. Non-null field values
            // are walked further only when the field type is CardDataNew or its namespace starts
            // with Cards or System.Collections.Generic.
            int seeded = 0;
            HashSet<object> visited = new HashSet<object>();
            Queue<object> work = new Queue<object>();
            work.Enqueue(root);
            while (work.Count > 0)
            {
                object cur = work.Dequeue();
                if (cur == null || visited.Contains(cur)) continue;
                visited.Add(cur);
                Type t = cur.GetType();
                // Primitive, enum and string values have no fields to fill.
                if (t.IsPrimitive || t.IsEnum || t == typeof(string)) continue;
                // Unity objects other than the card itself are not traversed.
                if (cur != root && typeof(UnityEngine.Object).IsAssignableFrom(t)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    Type ft = f.FieldType;
                    object val;
                    try { val = f.GetValue(cur); } catch { continue; }
                    if (val == null)
                    {
                        try
                        {
                            if (ft == typeof(SpecialValueData)) { f.SetValue(cur, new SpecialValueData()); seeded++; }
                            else if (ft.IsArray) f.SetValue(cur, Array.CreateInstance(ft.GetElementType(), 0));
                            else if (ft.IsGenericType && ft.GetGenericArguments().Length == 1 &&
                                typeof(IEnumerable).IsAssignableFrom(ft) && ft.Name.StartsWith("List`"))
                                f.SetValue(cur, Activator.CreateInstance(typeof(List<>).MakeGenericType(ft.GetGenericArguments()[0])));
                        }
                        catch { }
                    }
                    else
                    {
                        string ns = ft.Namespace;
                        bool ours = ft == typeof(CardDataNew) ||
                            (ns != null && (ns.StartsWith("Cards", StringComparison.Ordinal) || ns.StartsWith("System.Collections.Generic", StringComparison.Ordinal)));
                        if (ours && !ft.IsPrimitive && !ft.IsEnum && ft != typeof(string)) work.Enqueue(val);
                    }
                }
            }
            return seeded;
        }

        /// <summary>
        /// Removes '_', ' ' and '-' and lower-cases, so "Hero_Class-Secondary",
        /// "heroClassSecondary" and "HeroClassSecondary" all give "heroclasssecondary"; this lets
        /// JSON names match field and property names alike.
        /// </summary>
        private static string Normalize(string s)
        {
            return new string(s.Where(c => c != '_' && c != ' ' && c != '-').ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// First field or writable property, in GetMembers order, whose normalized name matches; a
        /// read-only property is never returned.
        /// </summary>
        private static MemberInfo FindMember(Type type, string name)
        {
            string norm = Normalize(name);
            return type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(m => (m is FieldInfo || (m is PropertyInfo p && p.CanWrite)) && Normalize(m.Name) == norm);
        }

        /// <summary>
        /// Type of a field or property; any other member kind would fail the cast, and callers pass
        /// only those two.
        /// </summary>
        private static Type GetMemberType(MemberInfo m)
        {
            FieldInfo f = m as FieldInfo;
            return f != null ? f.FieldType : ((PropertyInfo)m).PropertyType;
        }

        private static object GetMember(MemberInfo m, object target)
        {
            FieldInfo f = m as FieldInfo;
            return f != null ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target, null);
        }

        private static void SetMember(MemberInfo m, object target, object value)
        {
            FieldInfo f = m as FieldInfo;
            if (f != null) f.SetValue(target, value);
            else ((PropertyInfo)m).SetValue(target, value, null);
        }

        // ---------- GameObject retexture ----------
        // A JSON in a "gameObject" folder renames and rescales a base game object and
        // puts a new sprite on its rigged renderers.

        private static readonly Dictionary<string, GameObject> GoByName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Field lists per type for IndexGoFields; a type whose GetFields threw is cached as null
        /// and skipped afterwards.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> GoFieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Rebuilds the name-to-GameObject index: first GameObjects referenced from skin, NPC,
        /// subclass and combat data, first name wins, then every loaded GameObject. In the second
        /// pass an object outside any scene replaces an indexed scene object of the same name;
        /// otherwise an already indexed name stays.
        /// </summary>
        private static void BuildGameObjectIndex()
        {
            GoByName.Clear();
            // game objects referenced from these Globals source dictionaries
            foreach (string fn in new[] { "_SkinDataSource", "_NPCsSource", "_SubClassSource", "_CombatDataSource" })
            {
                try
                {
                    FieldInfo f = typeof(Globals).GetField(fn, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    IDictionary dict = f == null ? null : f.GetValue(Globals.Instance) as IDictionary;
                    if (dict == null) continue;
                    foreach (DictionaryEntry e in dict)
                        IndexGoFields(e.Value, 0);
                }
                catch (Exception ex) { Dbg("GO index (" + fn + "): " + ex.Message); }
            }
            // all loaded game objects: one outside a scene replaces a same-named scene
            // instance; otherwise the first one found stays
            try
            {
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go == null || string.IsNullOrEmpty(go.name)) continue;
                    GameObject existing;
                    bool replace = GoByName.TryGetValue(go.name, out existing) && existing != null && existing.scene.IsValid() && !go.scene.IsValid();
                    if (replace) GoByName[go.name] = go;
                    else if (!GoByName.ContainsKey(go.name)) GoByName[go.name] = go;
                }
            }
            catch (Exception ex) { Dbg("GO index (all): " + ex.Message); }
            Dbg("GO index: " + GoByName.Count + " gameObjects");
        }

        private static void AddGo(GameObject go)
        {
            if (go == null || string.IsNullOrEmpty(go.name)) return;
            // first instance wins
            if (!GoByName.ContainsKey(go.name)) GoByName[go.name] = go;
        }

        // Indexes GameObject fields of obj, descending into ScriptableObject fields and
        // collections of ScriptableObjects up to depth 2.
        private static void IndexGoFields(object obj, int depth)
        {
            // Depth 0 is the data object. GameObject fields are indexed at every depth up to 2,
            // while ScriptableObject fields and ScriptableObjects inside collections are entered
            // only below depth 2. Value types are not inspected.
            if (obj == null || depth > 2) return;
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsValueType) return;
            FieldInfo[] flds;
            if (!GoFieldCache.TryGetValue(t, out flds))
            {
                try { flds = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                catch { flds = null; }
                GoFieldCache[t] = flds;
            }
            if (flds == null) return;
            foreach (FieldInfo f in flds)
            {
                object v;
                try { v = f.GetValue(obj); }
                catch { continue; }
                if (v == null) continue;
                if (f.FieldType == typeof(GameObject)) AddGo(v as GameObject);
                else if (depth < 2)
                {
                    if (typeof(ScriptableObject).IsAssignableFrom(f.FieldType)) IndexGoFields(v, depth + 1);
                    else
                    {
                        IEnumerable ie = v as IEnumerable;
                        if (ie != null && !(v is string))
                        {
                            int n = 0;
                            foreach (object it in ie)
                            {
                                if (it != null && typeof(ScriptableObject).IsAssignableFrom(it.GetType())) IndexGoFields(it, depth + 1);
                                // The counter rises after each element, so at most 257 elements of
                                // one collection are examined.
                                if (++n > 256) break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a game object by name: the index, ignoring case; then Resources under Heroes,
        /// GameObjects, Characters, Skins and the root, caching a hit in the index; then the
        /// shortest indexed name containing id. Example: id abc with names abcd and xabcdyz gives
        /// abcd.
        /// </summary>
        private static GameObject FindGameObject(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            GameObject go;
            if (GoByName.TryGetValue(id, out go) && go != null) return go;
            string[] folders = new[] { "Heroes", "GameObjects", "Characters", "Skins", "" };
            foreach (string f in folders)
            {
                try
                {
                    GameObject r = Resources.Load<GameObject>(string.IsNullOrEmpty(f) ? id : f + "/" + id);
                    if (r != null) { GoByName[id] = r; return r; }
                }
                catch { }
            }
            // fuzzy: the shortest indexed name that contains the id
            string shortest = null;
            foreach (string name in GoByName.Keys)
                if (GoByName[name] != null && name.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (shortest == null || name.Length < shortest.Length)) shortest = name;
            if (shortest != null) { Dbg("GO '" + id + "' fuzzy -> '" + shortest + "'"); return GoByName[shortest]; }
            return null;
        }

        /// <summary>
        /// Applies retexture files from a gameObject folder directly below each folder of the root,
        /// such as &lt;root&gt;/&lt;mod&gt;/gameObject/x.json; deeper folders are not searched. The
        /// found base object is changed in place and then registered under the new id in GoByName
        /// and IdMap.
        /// </summary>
        private static void ImportGameObjects(string root)
        {
            BuildGameObjectIndex();
            int count = 0;
            foreach (string dir in Directory.GetDirectories(root))
            {
                string sub = Path.Combine(dir, "gameObject");
                if (!Directory.Exists(sub)) continue;
                foreach (string file in Directory.GetFiles(sub, "*.json"))
                {
                    try
                    {
                        JObject json = JObject.Parse(File.ReadAllText(file));
                        // The new id is NewGameObjectID, or else the file name.
                        string id = json.Value<string>("NewGameObjectID")?.Trim();
                        if (id == null) id = Path.GetFileNameWithoutExtension(file);
                        id = id == null ? null : id.Trim();
                        string baseId = json.Value<string>("BaseGameObjectID")?.Trim();
                        string spriteId = json.Value<string>("SpriteToUse")?.Trim();
                        float sx = json.Value<float?>("ScaleX") ?? 1f;
                        float sy = json.Value<float?>("ScaleY") ?? 1f;
                        bool flip = json.Value<bool?>("Flip") ?? false;
                        GameObject src = FindGameObject(baseId);
                        if (src == null || string.IsNullOrEmpty(id)) { Log.LogWarning("[GO] " + Path.GetFileName(file) + ": base '" + baseId + "' not found"); continue; }
                        // Renaming and scaling act on the found object itself, so every holder of
                        // that object sees the change.
                        if (!string.Equals(src.name, id, StringComparison.OrdinalIgnoreCase))
                            src.name = id;
                        Vector3 os = src.transform.localScale;
                        // Scale factors multiply the current scale and Flip negates x: (1,1,1)
                        // with ScaleX 1.2, ScaleY 0.8 and Flip gives (-1.2, 0.8, 1).
                        src.transform.localScale = new Vector3(os.x * sx * (flip ? -1f : 1f), os.y * sy, os.z);
                        if (!string.IsNullOrEmpty(spriteId))
                        {
                            Sprite ns = ResolveSprite(spriteId);
                            if (ns == null) Log.LogWarning("[GO] " + id + ": sprite '" + spriteId + "' not found");
                            else SwapSprites(src, ns);
                        }
                        GoByName[id] = src;
                        MapAdd(id, src);
                        count++;
                        Log.LogInfo("[GO] " + id + " <- " + baseId + " scale=(" + sx + "," + sy + ") flip=" + flip + " sprite='" + spriteId + "'");
                    }
                    catch (Exception ex) { Log.LogWarning("[GO] " + Path.GetFileName(file) + ": " + ex.Message); }
                }
            }
            if (count > 0) Log.LogInfo("[GO] loaded " + count + " gameObject retexture(s)");
        }

        // Only renderers with a SpriteSkin component get the new sprite.
        private static void SwapSprites(GameObject root, Sprite sprite)
        {
            int swapped = 0;
            // Includes inactive children; renderers without a current sprite are skipped, and
            // SpriteSkin is matched by type name, so no reference to the assembly that defines it
            // is needed.
            foreach (SpriteRenderer r in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (r == null || r.sprite == null) continue;
                bool skinned = false;
                foreach (Component c in r.GetComponents<Component>())
                    if (c != null && c.GetType().Name == "SpriteSkin") { skinned = true; break; }
                if (!skinned) continue;
                r.sprite = sprite;
                swapped++;
            }
            Dbg("SwapSprites: " + swapped + " rigged renderer(s) on " + root.name);
        }
    }
}
