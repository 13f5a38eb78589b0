/*
 * Checks generated card description text and the enchantment rule that scales an aura gain by the
 * charges of the item's set aura on the target. Charm builds an item in code, and Use applies it
 * to a fresh Character holding 7 fortify charges and returns the burn charges gained, so each rule
 * comes down to one number. With multiplier 2 the scaled case gives 7 × 2 = 14 in place of the
 * base 5.
 */
using System.Collections.Generic;
using Cards.Data;
using Cards.Utility;
using UnityEngine;
using Xunit;

namespace ContentCompat.Tests
{
    /// <summary>Description fixes and the enchantment's X from the target's charges.</summary>
    [Collection("start")]
    public class DescriptionTests
    {
        private readonly StartFixture start;

        public DescriptionTests(StartFixture start) { this.start = start; }

        /// <summary>
        /// Builds an item that sets fortify and gains 5 burn, with a special value of the given
        /// kind and multiplier 2.
        /// </summary>
        private static ItemData Charm(SpecialValueModifierName kind)
        {
            ItemData item = ScriptableObject.CreateInstance<ItemData>();
            item.AuraCurseSetted = Globals.Instance.GetAuraCurseData("fortify");
            item.AuracurseGain1 = Globals.Instance.GetAuraCurseData("burn");
            item.AuracurseGainValue1 = 5;
            item.AuracurseGain1SpecialValue = new SpecialValues { Use = true, Name = kind, Multiplier = 2 };
            return item;
        }

        private static int Use(ItemData item)
        {
            // A fresh target, so the only fortify charges it has are the 7 set here.
            Character target = new Character();
            target.AuraCharges["fortify"] = 7;
            // Fires the item as on card cast; the remaining arguments are left null, empty or
            // zero.
            new Item().DoItemData(target, item.Id, 0, null, "", item, null, 0, null, EventActivation.CastCard);
            return target.GetAuraCharges("burn");
        }

        [Fact]
        public void Imported_card_description_names_the_aura_id_and_the_target()
        {
            string description = start.Game._Cards["bulwarkbash"].DescriptionNormalized;
            // The 3 fortify and 2 burn are the imported aura and curse charges, and the auras are
            // named by id in the sprite tags.
            Assert.Equal("Deal 5 Blunt damage. Apply 3 <sprite name=fortify>. Apply 2 <sprite name=burn>. X equals the target's <sprite name=fortify> charges", description);
            // The game's shared description table holds the same text under the card id.
            Assert.Equal(description, start.Game.CardsDescriptionNormalized["bulwarkbash"]);
            // The imported charm reads the target's 7 fortify charges times multiplier 2, giving
            // 14 instead of the base 5.
            Assert.Equal(14, Use(start.Game._ItemDataSource["bulwarkcharm"]));
        }

        [Fact]
        public void Description_and_item_value_rules()
        {
            // when the game builds a description, a known ACName becomes the id; an unknown name is kept as written
            CardDataNew card = ScriptableObject.CreateInstance<CardDataNew>();
            AuraCurseData unknown = ScriptableObject.CreateInstance<AuraCurseData>();
            unknown.ACName = "Odd Mist";
            card.auras.auras = new List<AuraEffectData>
            {
                new AuraEffectData { Aura = start.Game.GetAuraCurseData("fortify"), Charges = 2 },
                new AuraEffectData { Aura = unknown, Charges = 1 }
            };
            // "probe" is the id the description is stored under in the game's shared table.
            CardRealtimeData probe = new CardRealtimeData(card, "probe");
            CardDescriptionUtility.SetDescriptionNew(probe, true, null, false);
            Assert.Equal("Apply 2 <sprite name=fortify>. Apply 1 <sprite name=Odd Mist>.", probe.DescriptionNormalized);
            Assert.Equal(probe.DescriptionNormalized, start.Game.CardsDescriptionNormalized["probe"]);

            // a special value of another kind keeps the game's value
            Assert.Equal(5, Use(Charm(SpecialValueModifierName.HealthPercent)));
            // without a target the value stays as computed
            ItemData charm = Charm(SpecialValueModifierName.AuracurseSetCharges);
            // With a null target there are no charges to read, so the passed value 5 comes back
            // unchanged.
            Assert.Equal(5, charm.GetModifiedValue(5, charm.AuracurseGain1SpecialValue, charm, null));
            // The same item used on a target yields 14, so only the missing target made the
            // previous call return 5.
            Assert.Equal(14, Use(charm));
        }
    }
}
