/*
 * Maps a loosely typed card JSON object onto a CardDataNew ScriptableObject by writing its fields
 * through reflection by name. The object is either a freshly created asset or an existing live one
 * being patched. Import reads each key with tolerant accessors that turn missing or malformed
 * values into null or defaults. It then writes the top-level scalars, then each nested data object
 * the card actually holds, then effect lists built from the legacy numbered keys. Cross-references
 * go through resolver delegates that the host must assign beforehand, and a reference that fails
 * to resolve is skipped. Links to other cards are not resolved here; they are recorded in two
 * static pending tables, and every reflective write goes through SetRaw, which feeds the static
 * counters that Report logs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace ObeliskialContentCompat
{
    /// <summary>
    /// Builds CardDataNew SO assets from card json.
    /// 
    /// Built via CreateInstance rather than cloning a base card, because the game's cards are NOT
    /// uniform: some lack nested objects such as .auras. Instead we create a blank asset (or patch
    /// an existing one), set the scalar fields and the small nested objects directly, and skip any
    /// nested object the card does not have.
    /// </summary>
    internal static class CardImporter
    {
        /// <summary>
        /// Shared logger. Every use goes through ?., so an unassigned logger only silences the
        /// diagnostics and never throws.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>Resolve a card/item/NPC reference by stable id -> live game object.</summary>
        internal static Func<string, Type, object> FindReference;
        /// <summary>Resolve an aura/curse id -> AuraCurseData.</summary>
        internal static Func<string, AuraCurseData> GetAuraCurse;
        /// <summary>Resolve a sprite name/path -> Sprite.</summary>
        internal static Func<string, Sprite> GetSprite;
        /// <summary>Resolve an audio clip reference.</summary>
        internal static Func<string, AudioClip> GetAudio;

        /// <summary>Card id -> the id named by its UpgradesToRare.</summary>
        internal static readonly Dictionary<string, string> PendingRareLinks =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Card id -> the ids named by its AddCardList (new cards only).</summary>
        internal static readonly Dictionary<string, string[]> PendingAddCardLists =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Binding flags used by every field lookup. They reach private serialized fields as well
        /// as public ones, but not static members.
        /// </summary>
        const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Running totals since load. mapped counts successful SetRaw writes; failed counts
        /// unresolved aura/curse ids, unknown enum names and exceptions caught by Safe. Nothing in
        /// this class resets them, so Report shows cumulative figures.
        /// </summary>
        static int mapped, failed;

        // ---------------------------------------------------------------- card
        internal static CardDataNew Import(JObject json, CardDataNew existing = null)
        {
            // With no existing asset a blank ScriptableObject is made, so every field not written
            // below keeps its type default or field initializer value.
            var card = existing ?? ScriptableObject.CreateInstance<CardDataNew>();
            string id = Str(json, "ID");
            // In live patch mode the identity fields stay untouched, and several effect builders
            // further down are skipped so the asset's current values survive.
            bool livePatch = existing != null;

            // Name, id and internalId are assigned only to new cards. The same ID string fills
            // both id fields.
            if (!livePatch)
            {
                card.name = Str(json, "CardName");
                SetS(card, "id", id);
                SetS(card, "internalId", id);
                SetS(card, "cardName", Str(json, "CardName"));
            }
            // String writes go through SetS, which ignores a missing key, so on a patch an absent
            // string keeps the old value. The int, float and bool setters below always write,
            // using the default instead: a patch without EnergyCost sets energyCost to 0.
            SetS(card, "baseCard", Str(json, "BaseCard"));
            SetS(card, "sku", Str(json, "Sku"));
            SetI(card, "maxInDeck", Int(json, "MaxInDeck"));
            SetI(card, "energyCost", Int(json, "EnergyCost"));
            SetI(card, "grantStanza", Int(json, "GrantStanza"));
            SetI(card, "damageEnergyBonus", Int(json, "DamageEnergyBonus"));
            SetI(card, "pushTarget", Int(json, "PushTarget"));
            SetI(card, "pullTarget", Int(json, "PullTarget"));
            SetI(card, "acEnergyBonusQuantity", Int(json, "AcEnergyBonusQuantity"));
            SetI(card, "acEnergyBonus2Quantity", Int(json, "AcEnergyBonus2Quantity"));
            SetF(card, "selfKillHiddenSeconds", Flt(json, "SelfKillHiddenSeconds"));

            // Playable defaults to true when the key is missing or unparsable; the other flags in
            // this group default to false.
            SetB(card, "playable", Bool(json, "Playable", true));
            SetB(card, "autoplayDraw", Bool(json, "AutoplayDraw"));
            SetB(card, "autoplayEndTurn", Bool(json, "AutoplayEndTurn"));
            SetB(card, "ignoreStealth", Bool(json, "IgnoreStealth"));
            // Always written. A missing EffectRequired becomes the empty string, and any given
            // value is lower-cased before storing.
            SetS(card, "effectRequired", (Str(json, "EffectRequired") ?? "").ToLowerInvariant());

            // Enum names are matched case-insensitively. An empty or unknown name leaves the
            // current value in place, and an unknown one also increments failed.
            SetEnum(card, "cardRarity", Str(json, "CardRarity"));
            SetEnum(card, "cardType", Str(json, "CardType"));
            SetEnum(card, "cardClass", Str(json, "CardClass"));
            SetEnumArray(card, "cardTypeAux", Arr(json, "CardTypeAux"));
            SetEnum(card, "specialCardEnum", Str(json, "SpecialCardEnum"));
            // The flag set is rebuilt from scratch on every import, so on a patch any flag not set
            // true in the json is cleared.
            SetCustomFlags(card, json);

            // plain object refs by id
            SetRef(card, "acEnergyBonus", Str(json, "AcEnergyBonus"));
            // SetRef resolves both energy bonus references through GetAuraCurse, so a name that
            // resolves to nothing leaves the field unchanged.
            SetRef(card, "acEnergyBonus2", Str(json, "AcEnergyBonus2"));
            // If FindReference is unassigned or returns null, the write is skipped. An exception
            // from the resolver is caught by Safe and counted as a failure instead of aborting the
            // whole import.
            Safe(() => SetRaw(card, "item", FindReference?.Invoke(Str(json, "Item"), typeof(ItemData))));
            Safe(() => SetRaw(card, "itemEnchantment", FindReference?.Invoke(Str(json, "ItemEnchantment"), typeof(ItemData))));

            // ---- sub-objects ----------------------------------------------
            var desc = GetNested<Cards.Data.DescriptionData>(card, "description");
            // Each nested block is written only when the card already holds that object; GetNested
            // reads the field and never creates one.
            if (desc != null)
            {
                // a live patch must not inherit a previous composed description or stale keyword links.
                if (livePatch) ClearStaleDescription(desc);
                SetS(desc, "fluff", Str(json, "Fluff"));
                SetF(desc, "fluffPercent", Flt(json, "FluffPercent"));
                SetB(desc, "flipSprite", Bool(json, "FlipSprite"));
                SetB(desc, "showInTome", Bool(json, "ShowInTome", true));
                SetS(desc, "descriptionId", Str(json, "DescriptionID"));
                // Up to three related ids are collected. Blanks are dropped, and nothing is
                // written when none remain, so a patch that names none keeps the old list.
                SetStringList(desc, "relatedCards", new[] { Str(json, "RelatedCard"), Str(json, "RelatedCard2"), Str(json, "RelatedCard3") });
                // The sprite replaces the current one only when the resolver finds it.
                Sprite sprite = GetSprite?.Invoke(Str(json, "Sprite"));
                if (sprite != null) SetRaw(desc, "sprite", sprite);
            }

            var target = GetNested<Cards.Data.CardTargetData>(card, "targetData");
            if (target != null)
            {
                SetEnum(target, "targetSide", Str(json, "TargetSide"));
                SetEnum(target, "targetType", Str(json, "TargetType"));
                SetEnum(target, "targetPosition", Str(json, "TargetPosition"));
            }

            var upgrade = GetNested<Cards.Data.UpgradeData>(card, "upgrade");
            if (upgrade != null)
            {
                SetS(upgrade, "upgradesTo1", Str(json, "UpgradesTo1"));
                SetS(upgrade, "upgradesTo2", Str(json, "UpgradesTo2"));
                SetS(upgrade, "upgradedFrom", Str(json, "UpgradedFrom"));
                SetEnum(upgrade, "cardUpgraded", Str(json, "CardUpgraded"));
                // UpgradesToRare is not resolved here. The target id is queued under this card's
                // id for patches as well as new cards, and a later import with the same id in any
                // letter case overwrites the entry.
                string toRare = Str(json, "UpgradesToRare");
                if (!string.IsNullOrEmpty(toRare)) PendingRareLinks[id] = toRare;
            }

            var repeat = GetNested<Cards.Data.RepeatCastData>(card, "repeatCast");
            if (repeat != null)
            {
                // EffectRepeat defaults to 1, not 0, when the key is absent or unparsable.
                SetI(repeat, "effectRepeat", Int(json, "EffectRepeat", 1));
                SetF(repeat, "effectRepeatDelay", Flt(json, "EffectRepeatDelay"));
                SetI(repeat, "effectRepeatEnergyBonus", Int(json, "EffectRepeatEnergyBonus"));
                SetI(repeat, "effectRepeatMaxBonus", Int(json, "EffectRepeatMaxBonus"));
                SetI(repeat, "effectRepeatModificator", Int(json, "EffectRepeatModificator"));
                SetEnum(repeat, "effectRepeatTarget", Str(json, "EffectRepeatTarget"));
            }

            var mgmt = GetNested<Cards.Data.CardManagementData>(card, "cardManagement");
            if (mgmt != null)
            {
                SetI(mgmt, "drawCard", Int(json, "DrawCard"));
                // populate drawCardSpecialValue only for new cards so patches keep their current value.
                if (!livePatch)
                    Safe(() => SetRaw(mgmt, "drawCardSpecialValue",
                        LegacySpecialValue(json, "DrawCardSpecialValueGlobal", global: true)));
                // As with the other int setters, absent discard and add counts are written as 0
                // rather than skipped.
                SetI(mgmt, "discardCard", Int(json, "DiscardCard"));
                SetEnum(mgmt, "discardCardType", Str(json, "DiscardCardType"));
                SetEnumArray(mgmt, "discardCardTypeAux", Arr(json, "DiscardCardTypeAux"));
                SetB(mgmt, "discardCardAutomatic", Bool(json, "DiscardCardAutomatic"));
                SetEnum(mgmt, "discardCardPlace", Str(json, "DiscardCardPlace"));
                SetI(mgmt, "addCard", Int(json, "AddCard"));
                SetS(mgmt, "addCardId", Str(json, "AddCardId"));
                SetEnum(mgmt, "addCardType", Str(json, "AddCardType"));
                SetB(mgmt, "addCardOnlyCheckAuxTypes", Bool(json, "AddCardOnlyCheckAuxTypes"));
                SetEnumArray(mgmt, "addCardTypeAux", Arr(json, "AddCardTypeAux"));
                SetI(mgmt, "addCardChoose", Int(json, "AddCardChoose"));
                SetEnum(mgmt, "addCardFrom", Str(json, "AddCardFrom"));
                SetEnum(mgmt, "addCardPlace", Str(json, "AddCardPlace"));
                SetI(mgmt, "addCardReducedCost", Int(json, "AddCardReducedCost"));
                SetB(mgmt, "addCardCostTurn", Bool(json, "AddCardCostTurn"));
                SetB(mgmt, "addCardVanish", Bool(json, "AddCardVanish"));
                SetI(mgmt, "lookCards", Int(json, "LookCards"));
                SetI(mgmt, "lookCardsDiscardUpTo", Int(json, "LookCardsDiscardUpTo"));
                SetI(mgmt, "lookCardsVanishUpTo", Int(json, "LookCardsVanishUpTo"));
                // addCardList starts empty; the ids of a new card are kept in PendingAddCardLists.
                {
                    // Both branches leave addCardList as an empty array. The json ids are queued
                    // only for new cards, so on a patch the list is emptied and its ids are not
                    // recorded.
                    var addIds = Arr(json, "AddCardList");
                    if (addIds == null || addIds.Length == 0) SetRaw(mgmt, "addCardList", new CardDataNew[0]);
                    else
                    {
                        if (!livePatch) PendingAddCardLists[id] = addIds;
                        SetRaw(mgmt, "addCardList", new CardDataNew[0]);
                    }
                }
                // these lists must be real empty Lists, not null.
                EnsureEmptyListField(mgmt, "AddCardListBasedOnHeroClass");
                // These fields are filled only when they are currently null; an existing list,
                // even a populated one, is left as it is.
                EnsureEmptyListField(mgmt, "AddCardTypeBasedOnHeroClass");
            }

            var inGame = GetNested<Cards.Data.InGameEffectsData>(card, "inGameEffects");
            if (inGame != null)
            {
                // Effect names are plain strings stored as given; nothing here resolves or
                // validates them.
                SetS(inGame, "effectCaster", Str(json, "EffectCaster"));
                SetS(inGame, "effectTarget", Str(json, "EffectTarget"));
                SetB(inGame, "effectCasterRepeat", Bool(json, "EffectCasterRepeat"));
                SetF(inGame, "effectPostCastDelay", Flt(json, "EffectPostCastDelay"));
                SetF(inGame, "effectPostTargetDelay", Flt(json, "EffectPostTargetDelay"));
                SetS(inGame, "effectPreAction", Str(json, "EffectPreAction"));
                SetS(inGame, "effectTrail", Str(json, "EffectTrail"));
                SetF(inGame, "effectTrailSpeed", Flt(json, "EffectTrailSpeed"));
                SetB(inGame, "effectTrailRepeat", Bool(json, "EffectTrailRepeat"));
                SetEnum(inGame, "effectTrailAngle", Str(json, "EffectTrailAngle"));
                SetB(inGame, "effectCastCenter", Bool(json, "EffectCastCenter"));
                SetI(inGame, "goldGainQuantity", Int(json, "GoldGainQuantity"));
                SetI(inGame, "shardsGainQuantity", Int(json, "ShardsGainQuantity"));
            }

            // ---- effect data objects --------------------------------------
            BuildDamage(card, json);
            // The damage and curse lists are assigned on every call, replacing the card's lists
            // even when the new ones are empty. The aura list replaces the one inside the nested
            // auras object, and only when that object exists.
            BuildAuras(card, json);
            BuildCurses(card, json);
            // special values and the remaining effects are built only for new cards,
            // so patches keep their current values
            BuildHeal(card, json, newCard: !livePatch);
            // In patch mode these two builders still write amounts but build no special values.
            BuildSelfHealthLoss(card, json, newCard: !livePatch);
            if (!livePatch)
            {
                BuildAuraCurseDispels(card, json);
                BuildEnergyRecharges(card, json);
                BuildSummonAuras(card, json);
                BuildCardSpecialValue(card, json);
            }

            // The unit count is always written and is 0 when absent. The unit reference changes
            // only when FindReference resolves an NPCData.
            var summon = GetNested<Cards.Data.SummonData>(card, "summon");
            if (summon != null)
            {
                SetI(summon, "summonUnitNum", Int(json, "SummonUnitNum"));
                Safe(() => SetRaw(summon, "summonUnit", FindReference?.Invoke(Str(json, "SummonUnit"), typeof(NPCData))));
            }

            var pet = GetNested<Cards.Data.PetData>(card, "petData");
            if (pet != null)
            {
                SetB(pet, "isPetAttack", Bool(json, "IsPetAttack"));
                SetB(pet, "isPetCast", Bool(json, "IsPetCast"));
                SetB(pet, "killPet", Bool(json, "KillPet"));
                SetB(pet, "petFront", Bool(json, "PetFront"));
                SetB(pet, "petInvert", Bool(json, "PetInvert"));
            }

            // A fresh SoundData replaces the card's sound object on every import, so on a patch
            // any clip that the json does not name ends up unset.
            Safe(() => SetRaw(card, "sounds", BuildSounds(json)));
            return card;
        }

        internal static void Report(string label)
        {
            // Logs the cumulative counters under a caller-chosen label and does not reset them.
            Log?.LogInfo($"[CardImporter] {label}: mapped={mapped} failed={failed}");
        }

        // ---------------------------------------------------------------- effects
        static void BuildDamage(CardDataNew card, JObject j)
        {
            // A new list is built on each call and assigned at the end, so the card's damage
            // effects are exactly those derived from this json.
            var list = new List<Cards.DamageEffectData>();
            AddDamage(list, j, "Damage", "DamageType", "DamageSpecialValue1", "DamageSpecialValue2", "DamageSpecialValueGlobal",
                      "DamageSpecialValueModifier1", "DamageSpecialValueModifier2", "IgnoreBlock");
            AddDamage(list, j, "Damage2", "DamageType2", "Damage2SpecialValue1", "Damage2SpecialValue2", "Damage2SpecialValueGlobal",
                      null, null, "IgnoreBlock2");
            // Self and side damage take their type from the primary DamageType key and never get a
            // special value. For example, DamageSelf 3 adds a Caster entry of 3 with that type, or
            // with the enum default when the type is missing or unknown.
            int self = Int(j, "DamageSelf");
            int sides = Int(j, "DamageSides");
            if (self != 0) list.Add(new Cards.DamageEffectData { Damage = self, DamageType = ParseEnum<Enums.DamageType>(Str(j, "DamageType")) ?? default, DamageTarget = Cards.DamageTarget.Caster });
            if (sides != 0) list.Add(new Cards.DamageEffectData { Damage = sides, DamageType = ParseEnum<Enums.DamageType>(Str(j, "DamageType")) ?? default, DamageTarget = Cards.DamageTarget.Sides });
            SetRaw(card, "damage", list);
        }

        /// <summary>A SpecialValueData is only attached when one of that value's USE flags is set.</summary>
        static void AddDamage(List<Cards.DamageEffectData> list, JObject j, string dmgKey, string typeKey,
            string sv1, string sv2, string svg, string mod1, string mod2, string ignoreKey)
        {
            int dmg = Int(j, dmgKey);
            // A zero or missing amount skips the whole entry, including its type and special
            // value.
            if (dmg == 0) return;
            var d = new Cards.DamageEffectData { Damage = dmg,
                DamageType = ParseEnum<Enums.DamageType>(Str(j, typeKey)) ?? default,
                DamageTarget = Cards.DamageTarget.Target, IgnoreBlock = Bool(j, ignoreKey) };
            // The use flags are the per-damage keys, but the aura-curse names always come from the
            // shared SpecialAuraCurseName1/2/Global keys. For Damage2, mod1 and mod2 are null, so
            // LegacySpecialValue falls back to SpecialValueModifier1/2.
            var sv = BuildSpecialValue(j, sv1, sv2, svg, mod1, mod2, "SpecialAuraCurseName1", "SpecialAuraCurseName2", "SpecialAuraCurseNameGlobal");
            if (sv != null) d.SpecialValue = sv;
            list.Add(d);
        }

        static void BuildAuras(CardDataNew card, JObject j)
        {
            var aura = GetNested<Cards.Data.Effects.AuraData>(card, "auras");
            if (aura == null) return; // field can be null: never call on it
            var list = new List<Cards.Data.AuraEffectData>();
            // Three target slots come first, then three caster slots. Each AuraSelf slot reuses
            // the charge key of the matching Aura slot, so with AuraCharges 2, both Aura and
            // AuraSelf get 2 charges.
            AddAura(list, j, "Aura", "AuraCharges", "AuraChargesSpecialValue1", "AuraChargesSpecialValue2", "AuraChargesSpecialValueGlobal", Cards.Data.AuraTarget.Target);
            AddAura(list, j, "Aura2", "AuraCharges2", "AuraCharges2SpecialValue1", "AuraCharges2SpecialValue2", "AuraCharges2SpecialValueGlobal", Cards.Data.AuraTarget.Target);
            AddAura(list, j, "Aura3", "AuraCharges3", "AuraCharges3SpecialValue1", "AuraCharges3SpecialValue2", "AuraCharges3SpecialValueGlobal", Cards.Data.AuraTarget.Target);
            AddAura(list, j, "AuraSelf", "AuraCharges", null, null, null, Cards.Data.AuraTarget.Caster);
            AddAura(list, j, "AuraSelf2", "AuraCharges2", null, null, null, Cards.Data.AuraTarget.Caster);
            AddAura(list, j, "AuraSelf3", "AuraCharges3", null, null, null, Cards.Data.AuraTarget.Caster);
            SetRaw(aura, "auras", list);
        }

        /// <summary>Each Aura* and AuraSelf* slot is added when its id resolves; only the target
        /// slots carry a special value.</summary>
        static void AddAura(List<Cards.Data.AuraEffectData> list, JObject j, string auraKey,
            string chargesKey, string sv1, string sv2, string svg, Cards.Data.AuraTarget target)
        {
            string id = Str(j, auraKey);
            // A missing id is skipped silently, while an id the resolver cannot map counts as a
            // failure.
            if (string.IsNullOrEmpty(id)) return;
            var ac = GetAuraCurse?.Invoke(id);
            if (ac == null) { failed++; return; }
            var a = new Cards.Data.AuraEffectData { Aura = ac, Charges = Int(j, chargesKey), Target = target };
            // Caster slots pass null use keys, so they never carry a special value.
            if (sv1 != null)
            {
                var sv = BuildSpecialValue(j, sv1, sv2, svg, "SpecialValueModifier1", "SpecialValueModifier2", "SpecialAuraCurseName1", "SpecialAuraCurseName2", "SpecialAuraCurseNameGlobal");
                if (sv != null) a.SpecialValue = sv;
            }
            list.Add(a);
        }

        static void BuildCurses(CardDataNew card, JObject j)
        {
            var list = new List<Cards.Data.CurseEffectData>();
            // Same slot layout and charge-key sharing as BuildAuras, but the list goes straight
            // onto the card's curses field rather than into a nested object.
            AddCurse(list, j, "Curse", "CurseCharges", "CurseChargesSpecialValue1", "CurseChargesSpecialValue2", "CurseChargesSpecialValueGlobal", Cards.Data.CurseTarget.Target);
            AddCurse(list, j, "Curse2", "CurseCharges2", "CurseCharges2SpecialValue1", "CurseCharges2SpecialValue2", "CurseCharges2SpecialValueGlobal", Cards.Data.CurseTarget.Target);
            AddCurse(list, j, "Curse3", "CurseCharges3", "CurseCharges3SpecialValue1", "CurseCharges3SpecialValue2", "CurseCharges3SpecialValueGlobal", Cards.Data.CurseTarget.Target);
            AddCurse(list, j, "CurseSelf", "CurseCharges", null, null, null, Cards.Data.CurseTarget.Caster);
            AddCurse(list, j, "CurseSelf2", "CurseCharges2", null, null, null, Cards.Data.CurseTarget.Caster);
            AddCurse(list, j, "CurseSelf3", "CurseCharges3", null, null, null, Cards.Data.CurseTarget.Caster);
            // the (possibly empty) list is assigned unconditionally
            SetRaw(card, "curses", list);
        }

        static void AddCurse(List<Cards.Data.CurseEffectData> list, JObject j, string curseKey,
            string chargesKey, string sv1, string sv2, string svg, Cards.Data.CurseTarget target)
        {
            string id = Str(j, curseKey);
            if (string.IsNullOrEmpty(id)) return;
            var ac = GetAuraCurse?.Invoke(id);
            if (ac == null) { failed++; return; }
            var c = new Cards.Data.CurseEffectData { Curse = ac, Charges = Int(j, chargesKey), Target = target };
            if (sv1 != null)
            {
                var sv = BuildSpecialValue(j, sv1, sv2, svg, "SpecialValueModifier1", "SpecialValueModifier2", "SpecialAuraCurseName1", "SpecialAuraCurseName2", "SpecialAuraCurseNameGlobal");
                if (sv != null) c.SpecialValue = sv;
            }
            list.Add(c);
        }

        /// <summary>Heal and HealSides share HealSpecialValue1, HealSelf uses HealSelfSpecialValue1;
        /// special values and the per-damage heal are built for new cards only.</summary>
        static void BuildHeal(CardDataNew card, JObject j, bool newCard)
        {
            var heal = GetNested<Cards.Data.HealData>(card, "heal");
            // Without a nested heal object nothing is written, not even the energy bonus.
            if (heal == null) return;
            int hv = Int(j, "Heal");
            int hself = Int(j, "HealSelf");
            int hsides = Int(j, "HealSides");
            // In patch mode both special values are null, so the rebuilt heal entries carry none.
            var sv = newCard ? LegacySpecialValue(j, "HealSpecialValue1") : null;
            var svSelf = newCard ? LegacySpecialValue(j, "HealSelfSpecialValue1") : null;
            var healEffects = new List<Cards.Data.HealEffectData>();
            // Heal and HealSides share the same sv object. For example, Heal 4 with HealSides 2
            // yields a Target entry of 4 and a Sides entry of 2, both pointing at that one special
            // value.
            if (hv != 0) healEffects.Add(new Cards.Data.HealEffectData { Heal = hv, HealType = Cards.Data.HealType.Normal, HealTarget = Cards.Data.HealTarget.Target, SpecialValue = sv });
            if (hself != 0) healEffects.Add(new Cards.Data.HealEffectData { Heal = hself, HealType = Cards.Data.HealType.Normal, HealTarget = Cards.Data.HealTarget.Caster, SpecialValue = svSelf });
            if (hsides != 0) healEffects.Add(new Cards.Data.HealEffectData { Heal = hsides, HealType = Cards.Data.HealType.Normal, HealTarget = Cards.Data.HealTarget.Sides, SpecialValue = sv });
            if (newCard)
            {
                // The percentage is stored as the Heal amount of a HealPerDamageDonation entry,
                // and it is added only when it is positive.
                int donation = Int(j, "HealSelfPerDamageDonePercent");
                if (donation > 0) healEffects.Add(new Cards.Data.HealEffectData { Heal = donation, HealType = Cards.Data.HealType.HealPerDamageDonation, HealTarget = Cards.Data.HealTarget.Caster });
            }
            // An empty result leaves the existing healEffects untouched, so a patch with no heal
            // keys keeps the old heal entries.
            if (healEffects.Count > 0) SetRaw(heal, "healEffects", healEffects);
            // Written regardless of whether the list was set; it defaults to 0.
            SetI(heal, "healEnergyBonus", Int(j, "HealEnergyBonus"));
        }

        static void BuildSelfHealthLoss(CardDataNew card, JObject j, bool newCard)
        {
            int v = Int(j, "SelfHealthLoss");
            // The slot-1 value wins. The global value is tried only when slot 1 yields nothing.
            var sv = newCard ? (LegacySpecialValue(j, "SelfHealthLossSpecialValue1") ?? LegacySpecialValue(j, "SelfHealthLossSpecialGlobal", global: true)) : null;
            // Nothing is touched when there is neither an amount nor a special value, so in patch
            // mode a zero or missing SelfHealthLoss keeps the current value.
            if (v == 0 && sv == null) return;
            var h = GetNested<Cards.Data.SelfHealthLossData>(card, "selfHealthLoss");
            if (h == null) return;
            SetI(h, "selfHealthLoss", v);
            if (sv != null) SetRaw(h, "specialValue", sv);
        }

        /// <summary>Slot selection: the Global USE flag wins, then slot 1, then slot 2. When no
        /// USE flag is set NO SpecialValueData is emitted at all.</summary>
        static Cards.SpecialValueData BuildSpecialValue(JObject j, string use1, string use2, string useGlob,
            string mod1, string mod2, string ac1, string ac2, string acg)
        {
            // Only a flag that is true selects a slot. With both DamageSpecialValueGlobal and
            // DamageSpecialValue1 true, the global branch returns first. If the chosen slot yields
            // null, the later slots are not tried.
            if (!string.IsNullOrEmpty(useGlob) && Bool(j, useGlob))
                return LegacySpecialValue(j, useGlob, global: true);
            if (!string.IsNullOrEmpty(use1) && Bool(j, use1))
                return LegacySpecialValue(j, use1, global: false, slot: 1, modifierKey: mod1, acKey: ac1);
            if (!string.IsNullOrEmpty(use2) && Bool(j, use2))
                return LegacySpecialValue(j, use2, global: false, slot: 2, modifierKey: mod2, acKey: ac2);
            return null;
        }

        /// <summary>Build a SpecialValueData from the legacy fields: value type + per-slot
        /// modifier + aura-curse name. Returns null when all three are empty.</summary>
        static Cards.SpecialValueData LegacySpecialValue(JObject j, string useKey, bool global = false, int slot = 1, string modifierKey = null, string acKey = null)
        {
            // no value unless its use flag is true
            if (string.IsNullOrEmpty(useKey) || !Bool(j, useKey)) return null;
            // The value, aura-curse and modifier keys are derived from the slot or from global
            // unless passed in. For example, slot 2 with no overrides reads SpecialValue2,
            // SpecialAuraCurseName2 and SpecialValueModifier2.
            string valueKey = global ? "SpecialValueGlobal" : "SpecialValue" + slot;
            string acKeyResolved = acKey ?? (global ? "SpecialAuraCurseNameGlobal" : "SpecialAuraCurseName" + slot);
            string modKey = modifierKey ?? (global ? "SpecialValueModifierGlobal" : "SpecialValueModifier" + slot);
            string enumName = Str(j, valueKey);
            string acName = Str(j, acKeyResolved);
            float mod = Flt(j, modKey);
            // An unknown or missing type name becomes the enum's default, which the next check
            // treats as empty.
            var sp = ParseEnum<Enums.CardSpecialValueType>(enumName) ?? default;
            AuraCurseData ac = GetAuraCurse?.Invoke(acName);
            // When all three parts are empty there is no value; any one of them being set produces
            // one, always with the Add operation.
            if (sp == default(Enums.CardSpecialValueType) && ac == null && mod == 0f) return null;
            return new Cards.SpecialValueData(ac, sp, mod, Cards.SpecialValueData.OperationType.Add, global);
        }

        static void BuildAuraCurseDispels(CardDataNew card, JObject j)
        {
            var d = GetNested<Cards.Data.AuraCurseDispelData>(card, "auraCurseDispels");
            if (d == null) return;
            // All eight counters are written and default to 0.
            SetI(d, "healCurses", Int(j, "HealCurses"));
            SetI(d, "dispelAuras", Int(j, "DispelAuras"));
            SetI(d, "transferCurses", Int(j, "TransferCurses"));
            SetI(d, "stealAuras", Int(j, "StealAuras"));
            SetI(d, "increaseAuras", Int(j, "IncreaseAuras"));
            SetI(d, "increaseCurses", Int(j, "IncreaseCurses"));
            SetI(d, "reduceAuras", Int(j, "ReduceAuras"));
            SetI(d, "reduceCurses", Int(j, "ReduceCurses"));
            var names = new List<AuraCurseData>();
            // Missing or unresolved names are skipped. The list replaces the current one only if
            // at least one name resolves.
            foreach (string k in new[] { "HealAuraCurseName", "HealAuraCurseName2", "HealAuraCurseName3", "HealAuraCurseName4" })
            { var ac = GetAuraCurse?.Invoke(Str(j, k)); if (ac != null) names.Add(ac); }
            if (names.Count > 0) SetRaw(d, "healAuraCurses", names);
            var self = GetAuraCurse?.Invoke(Str(j, "HealAuraCurseSelf"));
            if (self != null) SetRaw(d, "healAuraCurseSelf", self);
        }

        static void BuildEnergyRecharges(CardDataNew card, JObject j)
        {
            int energyRecharge = Int(j, "EnergyRecharge");
            // A recharge is created only for a non-zero amount, and it always targets the caster.
            if (energyRecharge == 0) return;
            var recharge = new Cards.Data.EnergyRechargeData { EnergyRecharge = energyRecharge,
                Target = Cards.Data.EnergyRechargeData.TargetType.Caster };
            var sv = LegacySpecialValue(j, "EnergyRechargeSpecialValueGlobal", global: true);
            if (sv != null) recharge.EnergyRechargeSpecialValue = sv;
            // Assigning a one-element list replaces whatever energyRecharges the card held before.
            SetRaw(card, "energyRecharges", new List<Cards.Data.EnergyRechargeData> { recharge });
        }

        /// <summary>summon.SummonAuras from SummonAura1-3 + SummonAuraCharges1-3 name lookups.</summary>
        static void BuildSummonAuras(CardDataNew card, JObject j)
        {
            var summon = GetNested<Cards.Data.SummonData>(card, "summon");
            if (summon == null) return;
            var list = new List<Cards.Data.SummonAuraData>();
            // Each aura name is paired with its own charge key. A name that fails to resolve drops
            // only that pair.
            foreach (var s in new[] { new { aura = "SummonAura", ch = "SummonAuraCharges" }, new { aura = "SummonAura2", ch = "SummonAuraCharges2" }, new { aura = "SummonAura3", ch = "SummonAuraCharges3" } })
            {
                var ac = GetAuraCurse?.Invoke(Str(j, s.aura));
                if (ac != null) list.Add(new Cards.Data.SummonAuraData { Aura = ac, Charges = Int(j, s.ch) });
            }
            if (list.Count > 0) SetRaw(summon, "summonAuras", list);
        }

        static void BuildCardSpecialValue(CardDataNew card, JObject j)
        {
            // First try: the global value, gated by the UseCardSpecialValueGlobal flag.
            var sv = LegacySpecialValue(j, "UseCardSpecialValueGlobal", global: true);
            // fallback: the global value fields without their use flag
            if (sv == null)
            {
                string typeName = Str(j, "SpecialValueGlobal");
                float modG = Flt(j, "SpecialValueModifierGlobal");
                var tSp = ParseEnum<Enums.CardSpecialValueType>(typeName) ?? default;
                AuraCurseData tAc = GetAuraCurse?.Invoke(Str(j, "SpecialAuraCurseNameGlobal"));
                // Uses the same emptiness test as LegacySpecialValue, so the global fields alone
                // are enough. For example, SpecialValueModifierGlobal 1.5 with no flag still
                // yields a value.
                if (tSp != default(Enums.CardSpecialValueType) || tAc != null || modG != 0f)
                    sv = new Cards.SpecialValueData(tAc, tSp, modG, Cards.SpecialValueData.OperationType.Add, global: true);
            }
            if (sv != null) SetRaw(card, "cardSpecialValue", sv);
        }

        // ---------------------------------------------------------------- sounds
        /// <summary>Sound -> soundHit, SoundPreAction -> soundRelease.</summary>
        static object BuildSounds(JObject j)
        {
            // Built fresh so no clips carry over. A clip the resolver cannot find leaves its field
            // unset.
            var s = new Cards.Data.SoundData();
            Safe(() => SetRaw(s, "soundHit", GetAudio?.Invoke(Str(j, "Sound"))));
            Safe(() => SetRaw(s, "soundRelease", GetAudio?.Invoke(Str(j, "SoundPreAction"))));
            return s;
        }

        // ---------------------------------------------------------------- flags
        /// <summary>The legacy boolean flags (Vanish/Innate/...) -> CustomFlags.</summary>
        static void SetCustomFlags(CardDataNew card, JObject j)
        {
            // Starts from no flags, so only keys that parse as true add a flag.
            var f = (CustomFlags)0;
            if (Bool(j, "Vanish")) f |= CustomFlags.Vanish;
            if (Bool(j, "Innate")) f |= CustomFlags.Innate;
            if (Bool(j, "MoveToCenter")) f |= CustomFlags.MoveToCenter;
            if (Bool(j, "Lazy")) f |= CustomFlags.Lazy;
            if (Bool(j, "EndTurn")) f |= CustomFlags.EndTurn;
            if (Bool(j, "Corrupted")) f |= CustomFlags.Corrupted;
            if (Bool(j, "Starter")) f |= CustomFlags.Starter;
            if (Bool(j, "OnlyInWeekly")) f |= CustomFlags.OnlyInWeekly;
            SetRaw(card, "customFlags", f);
        }

        // ---------------------------------------------------------------- reflection helpers
        /// <summary>Read a nested object field by name (e.g. "description").</summary>
        static T GetNested<T>(object parent, string field) where T : class
        {
            // Returns null when the field is absent, unset, or of a type other than T, so callers
            // handle all three cases alike.
            var f = FindField(parent.GetType(), field);
            return f == null ? null : f.GetValue(parent) as T;
        }

        static FieldInfo FindField(Type type, string name)
        {
            // Walks up the hierarchy because GetField does not return private fields declared on
            // base classes.
            for (Type t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BF);
                if (f != null) return f;
            }
            return null;
        }

        static void ClearStaleDescription(Cards.Data.DescriptionData desc)
        {
            if (desc == null) return;
            // Any reflection error here is only logged at debug level; it is not counted in
            // failed.
            try
            {
                // Composed text, ids and argument arrays are reset to empty strings and empty
                // arrays rather than null.
                SetS(desc, "description", "");
                SetS(desc, "descriptionNormalized", "");
                SetS(desc, "preDescriptionId", "");
                SetS(desc, "postDescriptionId", "");
                SetB(desc, "useDescriptionFromCard", false);
                SetRaw(desc, "preDescriptionArgs", new string[0]);
                SetRaw(desc, "descriptionArgs", new string[0]);
                SetRaw(desc, "postDescriptionArgs", new string[0]);
                // keyNotes is looked up on DescriptionData itself and emptied in place, keeping
                // the same list instance. If it is absent or not an IList, nothing happens.
                var keyNotes = typeof(Cards.Data.DescriptionData).GetField("keyNotes", BF);
                var notes = keyNotes?.GetValue(desc) as IList;
                notes?.Clear();
            }
            catch (Exception ex) { Log?.LogDebug($"[CardImporter] ClearStaleDescription: {ex.Message}"); }
        }

        static void SetRaw(object target, string field, object value)
        {
            // Null targets and null values are ignored, which is how every setter leaves a field
            // unchanged when a lookup yields nothing.
            if (target == null || value == null) return;
            var f = FindField(target.GetType(), field);
            if (f == null) { Log?.LogDebug($"[CardImporter] no field {target.GetType().Name}.{field}"); return; }
            // The value must already be of the field's type, and no conversion is attempted, so an
            // int sent to a float field is logged and dropped.
            if (!f.FieldType.IsInstanceOfType(value))
            {
                // a string is silently skipped for an enum field (SetEnum does the parsing);
                // any other mismatch is logged and skipped.
                if (f.FieldType.IsEnum && value is string) return;
                Log?.LogDebug($"[CardImporter] type mismatch {target.GetType().Name}.{field}: {f.FieldType.Name} <- {value.GetType().Name}");
                return;
            }
            f.SetValue(target, value);
            // Only writes that reach this point count as mapped.
            mapped++;
        }

        /// <summary>
        /// Only null is skipped; an empty string is still written.
        /// </summary>
        static void SetS(object t, string f, string v) { if (v != null) SetRaw(t, f, v); }
        static void SetI(object t, string f, int v) => SetRaw(t, f, v);
        static void SetF(object t, string f, float v) => SetRaw(t, f, v);
        static void SetB(object t, string f, bool v) => SetRaw(t, f, v);
        static void SetEnum(object t, string f, string v)
        {
            // A literal "None" is skipped unless the target enum defines None, so it never reaches
            // the parser or increments failed. The comparison against "None" itself is
            // case-sensitive.
            if (string.IsNullOrEmpty(v) || (v == "None" && !HasEnumMember(FindField(t.GetType(), f)?.FieldType, v))) return;
            var field = FindField(t.GetType(), f);
            // Missing fields and non-enum fields are left alone.
            if (field == null || !field.FieldType.IsEnum) return;
            object parsed = ParseEnumAny(field.FieldType, v);
            if (parsed != null) SetRaw(t, f, parsed);
        }

        static void SetEnumArray(object t, string f, string[] vals)
        {
            if (vals == null || vals.Length == 0) return;
            var field = FindField(t.GetType(), f);
            if (field == null || !field.FieldType.IsArray) return;
            var et = field.FieldType.GetElementType();
            // Array.CreateInstance zero-fills the array, so an unparsable entry keeps the element
            // default at its index instead of shortening the array. For ["A","B"] where only A
            // parses, the result has two slots and the second one holds the default.
            var arr = Array.CreateInstance(et, vals.Length);
            for (int i = 0; i < vals.Length; i++)
            {
                var p = ParseEnumAny(et, vals[i]);
                if (p != null) arr.SetValue(p, i);
            }
            // The whole array replaces the field. An empty or missing json array was rejected
            // above, so that field keeps its current value.
            SetRaw(t, f, arr);
        }

        static void EnsureEmptyListField(object target, string field)
        {
            if (target == null) return;
            try
            {
                var fi = FindField(target.GetType(), field);
                // A field that already holds a value is left in place.
                if (fi == null || fi.GetValue(target) != null) return;
                if (!fi.FieldType.IsGenericType) return;
                // The first generic argument becomes the element type of a new List<>. If the
                // field's type cannot hold that List, SetValue throws, and the exception is caught
                // and logged.
                var elem = fi.FieldType.GetGenericArguments()[0];
                var list = Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                fi.SetValue(target, list);
            }
            catch (Exception ex) { Log?.LogDebug($"[CardImporter] EnsureEmptyList {field}: {ex.Message}"); }
        }

        /// <summary>Assign the non-empty ids as a List of strings. Skip when there are no
        /// effective ids, so a card does not end up with a non-null empty list.</summary>
        static void SetStringList(object t, string f, string[] vals)
        {
            string[] effective = vals?.Where(v => !string.IsNullOrEmpty(v)).ToArray();
            if (effective == null || effective.Length == 0) return;
            SetRaw(t, f, effective.ToList());
        }

        static void SetRef(object t, string f, string id)
        {
            // Missing ids are skipped before any lookup; an exception from the resolver is caught
            // by Safe.
            if (string.IsNullOrEmpty(id)) return;
            Safe(() => SetRaw(t, f, GetAuraCurse?.Invoke(id)));
        }

        static T? ParseEnum<T>(string s) where T : struct
        {
            // Returns null rather than a default so that each caller picks its own fallback with
            // ??.
            var obj = ParseEnumAny(typeof(T), s);
            return obj is T t ? t : (T?)null;
        }

        static object ParseEnumAny(Type enumType, string s)
        {
            if (enumType == null || !enumType.IsEnum || string.IsNullOrEmpty(s)) return null;
            // The parse is case-insensitive, and Enum.Parse also accepts numeric strings and
            // comma-separated names. A failure increments failed and is logged at debug level.
            try { return Enum.Parse(enumType, s, true); }
            catch { failed++; Log?.LogDebug($"[CardImporter] enum {enumType.Name} has no '{s}'"); return null; }
        }

        static bool HasEnumMember(Type enumType, string s)
        {
            if (enumType == null || !enumType.IsEnum) return false;
            // Case-insensitive name check, used only by SetEnum's "None" guard.
            return Enum.GetNames(enumType).Any(n => n.Equals(s, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Wraps a single step so an exception aborts only that step. It counts as a failure and
        /// logs at debug level, and the caller carries on with the next field.
        /// </summary>
        static void Safe(Action a) { try { a(); } catch (Exception ex) { failed++; Log?.LogDebug($"[CardImporter] {ex.Message}"); } }

        // ---------------------------------------------------------------- json accessors
        static string Str(JObject j, string k) => j[k] is JValue v && v.Type == JTokenType.String ? j[k].ToString() : null;
        /// <summary>
        /// Str accepts only string JSON tokens, so numbers, booleans and null give null. The
        /// numeric and bool readers instead parse the token's text, so "3" and 3 both read as 3.
        /// Text that does not parse falls back to the default without any logging.
        /// </summary>
        static int Int(JObject j, string k, int def = 0) { return j[k] != null && int.TryParse(j[k].ToString(), out var v) ? v : def; }
        static float Flt(JObject j, string k, float def = 0f) { return j[k] != null && float.TryParse(j[k].ToString(), out var v) ? v : def; }
        static bool Bool(JObject j, string k, bool def = false) { return j[k] != null && bool.TryParse(j[k].ToString(), out var v) ? v : def; }
        /// <summary>
        /// Each element is turned into text, so a nested object becomes its JSON text. A non-array
        /// value yields null, which the callers treat as absent.
        /// </summary>
        static string[] Arr(JObject j, string k) { return j[k] is JArray a ? a.Select(x => x.ToString()).ToArray() : null; }
    }
}
