/*
 * Checks the game state left by the single shared start run. It confirms that imported traits, key
 * notes, subclasses and items land in both the source and runtime dictionaries of Globals, and
 * that the subclass merge keeps the game's values wherever the JSON's references do not resolve.
 * The tests only read start.Game, start.Log and start.DebugLog, so their results rest entirely on
 * the fixture's input folder.
 */
using System.Linq;
using Enums;
using Xunit;

namespace ContentCompat.Tests
{
    /// <summary>Non-card JSON built, merged and written into the game; the subclass rules.</summary>
    [Collection("start")]
    public class ContentTests
    {
        /// <summary>
        /// xUnit supplies this through the "start" collection, so every test class in that
        /// collection sees the same single import.
        /// </summary>
        private readonly StartFixture start;

        public ContentTests(StartFixture start) { this.start = start; }

        [Fact]
        public void Import_writes_traits_keynotes_and_the_merged_subclass_into_the_game()
        {
            Globals g = start.Game;
            TraitData stalwart = g._TraitsSource["stalwart"];
            Assert.Equal("Stalwart", stalwart.TraitName);
            Assert.Same(g._CardsSource["strike"], stalwart.TraitCard);
            Assert.Same(g._KeyNotes["bulwark"], Assert.Single(stalwart.KeyNotes));
            // an array of several ids keeps every one
            Assert.Equal(new[] { g._KeyNotes["bulwark"], g._KeyNotes["stoneward"] }, g._TraitsSource["warden1a"].KeyNotes);
            Assert.Equal(new[] { EventActivation.BeginTurn }, stalwart.Activations);
            // The runtime dictionary holds a different object from the source one, yet with the
            // same content, so both are asserted separately.
            Assert.NotSame(stalwart, g._Traits["stalwart"]);
            Assert.Equal("Stalwart", g._Traits["stalwart"].TraitName);

            SubClassData warden = g._SubClassSource["warden"];
            Assert.False(warden.Blocked);
            Assert.True(warden.MainCharacter);
            Assert.True(warden.InitialUnlock);
            Assert.Equal(HeroClass.None, warden.HeroClassSecondary);
            Assert.Equal("wardenroot", warden.Trait0.Id);
            Assert.Same(stalwart, warden.Trait1B);
            Assert.Same(g._ItemDataSource["amulet"], warden.Item);
            SubClassData runtime = g._SubClass["warden"];
            Assert.NotSame(warden, runtime);
            Assert.Same(stalwart, runtime.Trait1B);

            Assert.Contains("[Warning:Obeliskial Content (Compat)] Skip trait/broken: ", start.Log);
            Assert.Contains("[SubClass] Trait0: Warden=wardenroot; ", start.Log);
            // These counts come from the files in the fixture's input folder, so adding or
            // removing an input changes this expected line.
            Assert.Contains("Imported 6 items + 3 cards (new card model), 0 card failures.", start.Log);
            Assert.Contains("OVERRIDE subclass/warden -> warden (SubClassData) [vanilla merged]", start.DebugLog);
            Assert.Contains("FixSubClass warden: blocked=false main=true unlock=True src=warden", start.DebugLog);
        }

        [Fact]
        public void Subclass_rules_fall_back_to_the_game_subclass()
        {
            SubClassData warden = start.Game._SubClassSource["warden"];
            // "nosuchtrait" does not resolve, so the slot keeps the game's trait
            Assert.Equal("warden2a", warden.Trait2A.Id);
            // "healer" names an enum member in another case
            Assert.Equal(HeroClass.Healer, warden.HeroClassThird);
            // the JSON's singularity cards do not resolve, so the game's fifteen stay
            Assert.Equal(15, warden.CardsSingularity.Length);
            // Single throws unless the subclass has exactly one card entry, so this also checks
            // the count.
            Assert.Equal("strike", warden.Cards.Single().Card.Id);
            // an item's own Activation takes "Activation", not the trait alias Activations
            Assert.Equal(EventActivation.BeginTurn, start.Game._ItemDataSource["frostcharm"].Activation);
        }

        [Fact]
        public void Merge_with_the_game_object_keeps_what_the_json_gave()
        {
            TraitData guard = start.Game._TraitsSource["warden1a"];
            Assert.Equal("Guards the line.", guard.Description);
            // The name matches the game's own text for warden1a while the description comes from
            // the JSON, so the merged trait combines both sources.
            Assert.Null(guard.TraitCard);
            Assert.Equal("Shield Wall", guard.TraitName);
        }
    }
}
