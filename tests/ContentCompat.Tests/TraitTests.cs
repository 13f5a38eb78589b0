using System;
using UnityEngine;
using Xunit;

namespace ContentCompat.Tests
{
    /// <summary>Trait translations, the trait hover and popup handlers, the Trait0 migration.</summary>
    [Collection("start")]
    public class TraitTests
    {
        private readonly StartFixture start;

        public TraitTests(StartFixture start) { this.start = start; }

        private static TraitRollOver RollOver(out BoxCollider2D collider)
        {
            GameObject row = new GameObject("TestTraitRow");
            collider = row.AddComponent<BoxCollider2D>();
            collider.enabled = false;
            return row.AddComponent<TraitRollOver>();
        }

        private static Hero Warden(Globals g, string slot0)
        {
            Hero hero = new Hero { HeroData = new HeroData { HeroSubClass = g._SubClass["warden"] }, SubclassName = "warden" };
            hero.Traits[0] = slot0;
            return hero;
        }

        [Fact]
        public void Translated_trait_is_shown_and_old_slot0_is_migrated()
        {
            Assert.Equal("Root of Stone", start.Game._TraitsSource["wardenroot"].TraitName);
            Assert.Equal("Root of Stone", start.Game._Traits["wardenroot"].TraitName);
            TraitRollOver row = RollOver(out _);
            row.SetTrait("wardenroot", 0);
            row.OnMouseEnter();
            Assert.StartsWith("Root of Stone: Start with 3 Stone Skin.", PopupManager.Instance.Text);

            Hero hero = Warden(start.Game, "oldsavetrait");
            hero.AssignTrait("wardenroot");
            Assert.Equal("wardenroot", hero.Traits[0]);
            Assert.Contains("[TraitFix] warden: slot0 'oldsavetrait' -> 'wardenroot'", start.Log);
        }

        [Fact]
        public void Trait_handler_rules()
        {
            // a text-only trait gets its collider enabled; one with a TraitCard is left alone
            TraitRollOver textOnly = RollOver(out BoxCollider2D textCollider);
            textOnly.SetTrait(start.Game._Traits["wardenroot"], 0);
            Assert.True(textCollider.enabled);
            TraitRollOver withCard = RollOver(out BoxCollider2D cardCollider);
            withCard.SetTrait(start.Game._Traits["stalwart"], 1);
            Assert.False(cardCollider.enabled);

            // the popup guard
            TraitData bare = ScriptableObject.CreateInstance<TraitData>();
            PopupManager.Instance.SetTrait(bare, false);
            Assert.Empty(bare.KeyNotes);

            // a hover that fails is logged and still reaches the game
            Assert.Throws<NullReferenceException>(() => RollOver(out _).OnMouseEnter());
            Assert.Contains("TraitHover EXCEPTION: NullReferenceException", start.DebugLog);

            // the line without '=' comes first in the file and is skipped, not fatal
            Assert.Contains("English_traits.txt (2 entries)", start.DebugLog);

            // a slot-0 trait that is one of the subclass's own is left alone
            Hero hero = Warden(start.Game, "warden1a");
            hero.AssignTrait("wardenroot");
            Assert.Equal("warden1a", hero.Traits[0]);

            new GameObject("HeroSelection").AddComponent<HeroSelectionManager>().TraitsTabUpdate(start.Game._SubClass["warden"]);
            Assert.Contains("TraitRows: wardenroot[-,d24,on]; warden1a[strike,d0,off]; stalwart[strike,d11,off]; ", start.DebugLog);
        }
    }
}
