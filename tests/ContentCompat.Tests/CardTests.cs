/*
 * Checks that the card importer turns card JSON into game card data. Tests that use the
 * fixture-started game inspect a new card, its rare upgrade, an inline enchantment item and a
 * patched vanilla card, along with the card lists and log lines the load produced. Tests that call
 * CardImporter.Import directly cover special value slot precedence, enum fallbacks and defaults,
 * patching an existing object, and aura lookup. Failures are read from the importer's private
 * static counter, which only grows, so each test takes a snapshot and compares against snapshot
 * plus one rather than a fixed number.
 */
using System.Linq;
using System.Reflection;
using Cards.Data;
using Enums;
using Newtonsoft.Json.Linq;
using ObeliskialContentCompat;
using Xunit;

namespace ContentCompat.Tests
{
    /// <summary>Card JSON as new cards and patches, linked, listed, with inline items.</summary>
    [Collection("start")]
    public class CardTests
    {
        /// <summary>
        /// Shared by every class in the "start" collection, so the game is loaded once and its Log
        /// and DebugLog hold output from every test that ran before.
        /// </summary>
        private readonly StartFixture start;

        public CardTests(StartFixture start) { this.start = start; }

        /// <summary>
        /// Reads the importer's private static failed counter by reflection; GetField returns null
        /// if the field is renamed, so the getter would then throw NullReferenceException instead
        /// of returning a count.
        /// </summary>
        private static int Failed { get { return (int)typeof(CardImporter).GetField("failed", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }

        [Fact]
        public void New_card_and_patch_are_injected_linked_and_listed()
        {
            Globals g = start.Game;
            // Both are the source definitions; the rare one is later compared by reference, so
            // links must point at this same instance.
            CardDataNew bash = g._CardsSource["bulwarkbash"], rare = g._CardsSource["bulwarkbashrare"];
            // The realtime card built from the source is checked for name and fluff, so imported
            // text must survive into the copy the game uses.
            CardRealtimeData live = g._Cards["bulwarkbash"];
            Assert.Equal("Bulwark Bash", live.CardName);
            Assert.Equal("Shields are for hitting.", live.Fluff);
            // Assert.Single also fails if the importer produced more than one damage entry.
            Cards.DamageEffectData damage = Assert.Single(bash.Damage);
            Assert.Equal(5, damage.Damage);
            Assert.Equal(DamageType.Blunt, damage.DamageType);
            Assert.Equal(CardSpecialValueType.AuraCurseYours, damage.SpecialValue.Type);
            Assert.Equal(1.5f, damage.SpecialValue.Modifier);
            Assert.Equal("fortify", Assert.Single(live.Auras.Auras).Aura.Id);
            Assert.Equal(2, Assert.Single(live.Curses).Charges);
            // The upgrade link and the addCardList entry are resolved by id after injection, which
            // the debug log reports as 1/1 for each.
            Assert.Same(rare, bash.Upgrade.UpgradesToRare);
            Assert.Same(rare, Assert.Single(bash.cardManagement.addCardList));

            // The enchantment item comes in with the card JSON and is attached as the realtime
            // card's ItemEnchantment.
            ItemData charm = g._ItemDataSource["bulwarkcharm"];
            Assert.Same(charm, live.ItemEnchantment);
            Assert.True(charm.IsEnchantment);
            // Sequence equality is order-sensitive: the rare card must come before the vanilla
            // strike.
            Assert.Equal(new[] { rare, g._CardsSource["strike"] }, charm.CardToGainList);

            // The new card must appear in every rebuilt list; the class-and-type key joins the two
            // names with an underscore, as in "Warrior_Attack".
            Assert.Contains("bulwarkbash", g._CardListByClass[CardClass.Warrior]);
            Assert.Contains("bulwarkbash", g._CardListByType[CardType.Attack]);
            Assert.Contains("bulwarkbash", g._CardListByClassType["Warrior_Attack"]);
            Assert.Contains("bulwarkbash", g._CardListNotUpgradedByClass[CardClass.Warrior]);
            // The rare upgrade is itself an upgraded card, so it is kept out of the not-upgraded
            // list.
            Assert.DoesNotContain("bulwarkbashrare", g._CardListNotUpgraded);
            Assert.Equal(2, g._CardEnergyCost["bulwarkbash"]);

            // Strike is the vanilla card overwritten by the patch: its name stays "Strike" while
            // energy cost 0 and damage 7 are the patched values.
            CardDataNew strike = g._CardsSource["strike"];
            Assert.Equal("Strike", strike.CardName);
            Assert.Equal(0, strike.energyCost);
            Assert.Equal(7, strike.Damage.Single().Damage);
            Assert.Equal("Strike", g._Cards["strike"].CardName);

            // 3/3 counts the two new cards plus the one overwritten vanilla card, matching the
            // InjectCards line below.
            Assert.Matches(@"\[CardImporter\] cards 3/3: mapped=\d+ failed=0", start.Log);
            Assert.Contains("InjectCards: added 2 new cards, overwrote 1 vanilla cards", start.DebugLog);
            Assert.Contains("ResolveCardReferences: linked 1/1 upgradesToRare, 1/1 addCardList", start.DebugLog);
        }

        [Fact]
        public void Special_value_slot_goes_global_then_slot_one_then_slot_two()
        {
            // Imports a card and returns the special value of its single damage entry.
            Cards.SpecialValueData Slot(string json) { return CardImporter.Import(JObject.Parse(json)).Damage.Single().SpecialValue; }
            // The global flag and slot 1 flag are both set; global wins, so type and modifier 2
            // come from the Global fields and SpecialValue1 is ignored.
            Cards.SpecialValueData global = Slot("{ 'ID': 'sv', 'Damage': 1, 'DamageSpecialValueGlobal': true, 'DamageSpecialValue1': true, 'SpecialValueGlobal': 'CardsHand', 'SpecialValueModifierGlobal': 2, 'SpecialValue1': 'HealthYours' }");
            Assert.True(global.Global);
            Assert.Equal(CardSpecialValueType.CardsHand, global.Type);
            Assert.Equal(2f, global.Modifier);
            // Slots 1 and 2 are both flagged; slot 1 wins, taking its modifier 3 from
            // DamageSpecialValueModifier1.
            Cards.SpecialValueData one = Slot("{ 'ID': 'sv', 'Damage': 1, 'DamageSpecialValue1': true, 'DamageSpecialValue2': true, 'SpecialValue1': 'AuraCurseTarget', 'DamageSpecialValueModifier1': 3, 'SpecialValue2': 'HealthYours' }");
            Assert.False(one.Global);
            Assert.Equal(CardSpecialValueType.AuraCurseTarget, one.Type);
            Assert.Equal(3f, one.Modifier);
            // Only slot 2 is flagged, so its type and its aura name, resolved to the burn aura,
            // are used.
            Cards.SpecialValueData two = Slot("{ 'ID': 'sv', 'Damage': 1, 'DamageSpecialValue2': true, 'SpecialValue2': 'HealthYours', 'SpecialAuraCurseName2': 'burn' }");
            Assert.Equal(CardSpecialValueType.HealthYours, two.Type);
            Assert.Equal("burn", two.AuraCurse.Id);
            // A SpecialValue1 type without any DamageSpecialValue flag leaves the damage entry
            // with no special value.
            Assert.Null(Slot("{ 'ID': 'sv', 'Damage': 1, 'SpecialValue1': 'CardsHand' }"));
        }

        [Fact]
        public void Enum_and_default_rules()
        {
            // Snapshot the shared counter so only this import's failures are measured.
            int failed = Failed;
            // "None" rarity falls back to Common; of the three enum fields, the import adds
            // exactly one to the failed count.
            CardDataNew card = CardImporter.Import(JObject.Parse("{ 'ID': 'plain', 'CardRarity': 'None', 'SpecialCardEnum': 'None', 'CardType': 'NoSuchType' }"));
            Assert.Equal(CardRarity.Common, card.cardRarity);
            Assert.Equal(failed + 1, Failed);
            // With the keys absent, Playable defaults to true and EffectRepeat to 1.
            Assert.True(card.playable);
            Assert.Equal(1, card.repeatCast.effectRepeat);
            card = CardImporter.Import(JObject.Parse("{ 'ID': 'set', 'Playable': false, 'EffectRepeat': 3 }"));
            Assert.False(card.playable);
            Assert.Equal(3, card.repeatCast.effectRepeat);
        }

        [Fact]
        public void Patch_keeps_identity_and_special_values()
        {
            // The first import builds a card with a global draw special value, kept to check it
            // survives the patch.
            CardDataNew card = CardImporter.Import(JObject.Parse("{ 'ID': 'first', 'CardName': 'First', 'DrawCard': 1, 'DrawCardSpecialValueGlobal': true, 'SpecialValueGlobal': 'CardsHand' }"));
            Cards.SpecialValueData draw = card.cardManagement.drawCardSpecialValue;
            Assert.NotNull(draw);
            // Passing the existing card patches it in place and returns the same object; Id and
            // CardName stay "first" and "First" while DrawCard becomes 2, and the draw special
            // value is untouched because the patch flags none.
            Assert.Same(card, CardImporter.Import(JObject.Parse("{ 'ID': 'second', 'CardName': 'Second', 'DrawCard': 2 }"), card));
            Assert.Equal("first", card.Id);
            Assert.Equal("First", card.CardName);
            Assert.Equal(2, card.cardManagement.drawCard);
            Assert.Same(draw, card.cardManagement.drawCardSpecialValue);
        }

        [Fact]
        public void Aura_slots_resolve_or_count_as_failed()
        {
            int failed = Failed;
            // AuraSelf becomes one caster-targeted aura with 4 charges; "nosuchaura" resolves to
            // nothing, is left out, and adds one failure.
            CardDataNew card = CardImporter.Import(JObject.Parse("{ 'ID': 'auras', 'AuraSelf': 'fortify', 'AuraCharges': 4, 'Aura2': 'nosuchaura', 'AuraCharges2': 1 }"));
            AuraEffectData self = Assert.Single(card.auras.Auras);
            Assert.Equal("fortify", self.Aura.Id);
            Assert.Equal(4, self.Charges);
            Assert.Equal(AuraTarget.Caster, self.Target);
            Assert.Equal(failed + 1, Failed);
        }
    }
}
