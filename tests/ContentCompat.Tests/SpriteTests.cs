/*
 * Checks that a custom PNG sprite, a game sound and game object retextures reach the loaded game,
 * then the lookup rules behind sprites and objects. Plugin lookups are called by method name
 * through StartFixture.CallPlugin, and counts are confirmed from log lines written at startup.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ContentCompat.Tests
{
    /// <summary>Sprites and sounds by name, object retextures.</summary>
    [Collection("start")]
    public class SpriteTests
    {
        private readonly StartFixture start;

        public SpriteTests(StartFixture start) { this.start = start; }

        [Fact]
        public void Png_sprite_game_sound_and_retexture_reach_the_game()
        {
            CardRealtimeData bash = start.Game._Cards["bulwarkbash"];
            // The custom sprite comes from a 4 by 2 PNG, so texture width is 4 and rect height is
            // 2.
            Assert.Equal("bulwark", bash.Sprite.name);
            Assert.Equal(4, bash.Sprite.texture.width);
            Assert.Equal(2, bash.Sprite.rect.height);
            Assert.Equal("slash", start.Game._CardsSource["bulwarkbash"].sounds.soundHit.name);

            // The goblin's animated object is retextured from GoblinAnim: scale 1.5 with flip
            // gives x = -1.5, and y stays 1.
            GameObject brute = start.Game._NPCs["goblin"].GameObjectAnimated;
            Assert.Equal("GoblinBrute", brute.name);
            Assert.Equal(-1.5f, brute.transform.localScale.x);
            Assert.Equal(1f, brute.transform.localScale.y);
            // The single rigged renderer is given the very sprite instance the card uses.
            Assert.Same(bash.Sprite, brute.GetComponentsInChildren<SpriteRenderer>(true).Single().sprite);
            // After the rename, the plugin's object lookup finds it under the new name.
            Assert.Same(brute, StartFixture.CallPlugin("FindGameObject", "GoblinBrute"));

            Assert.Contains("[GO] GoblinBrute <- GoblinAnim scale=(1.5,1) flip=True sprite='bulwark'", start.Log);
            Assert.Contains("[GO] loaded 2 gameObject retexture(s)", start.Log);
            Assert.Contains("BuildSpriteIndex: 2 sprites (1 custom)", start.DebugLog);
            Assert.Contains("SwapSprites: 1 rigged renderer(s) on GoblinBrute", start.DebugLog);
        }

        [Fact]
        public void Lookup_rules_for_sprites_and_objects()
        {
            // a file in sprite/ that is not an image gives no sprite; game sprites come from Resources
            Assert.Null(StartFixture.CallPlugin("ResolveSprite", "notes"));
            Assert.Equal("amulet_icon", ((Sprite)StartFixture.CallPlugin("ResolveSprite", "amulet_icon")).name);
            // "Warden" is in no index and no Resources folder, so the shortest name holding it is taken
            GameObject big = Resources.Load<GameObject>("Heroes/WardenHero");
            Assert.Equal("WardenBig", big.name);
            Assert.Equal(2f, big.transform.localScale.y);
            Assert.Contains("GO 'Warden' fuzzy -> 'WardenHero'", start.DebugLog);
            Assert.Contains("[Warning:Obeliskial Content (Compat)] [GO] missing.json: base 'NoSuchObject' not found", start.Log);
        }
    }
}
