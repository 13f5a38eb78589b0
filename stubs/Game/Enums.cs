// Stand-in for the game's enums: the members that the plugin, its importer and the game stand-in name,
// and a few more so that each enum has its own set.
using System;

namespace Enums
{
    public enum CardClass { None, Warrior, Mage, Healer, Scout, Monster, Item }
    public enum CardType { None, Attack, Spell, Skill, Defense, Enchantment }
    public enum CardRarity { Common, Uncommon, Rare, Epic, Mythic }
    public enum CardUpgraded { No, A, B, Rare }
    public enum SpecialCardEnum { None, Corruption, Injury }
    public enum TargetSide { Enemy, Friend, Self, Anyone }
    public enum TargetType { Single, Global }
    public enum TargetPosition { Anywhere, Front, Back, Random }
    public enum EffectRepeatTarget { Same, Random, NoRepeat }
    public enum CardPlace { Discard, TopDeck, BottomDeck, Hand, Vanish }
    public enum CardFrom { Deck, Discard, Hand, Game, Vanish }
    public enum EffectTrailAngle { Horizontal, Parabolic, Diagonal }
    public enum DamageType { None, Slashing, Blunt, Piercing, Fire, Cold, Lightning, Mind, Holy, Shadow }
    public enum CardSpecialValueType { None, AuraCurseYours, AuraCurseTarget, CardsHand, HealthYours }
    public enum HeroClass { None, Warrior, Mage, Healer, Scout }
}

/// <summary>A card's flags; the plugin logs bit 1 as vanish and bit 2 as innate.</summary>
[Flags]
public enum CustomFlags
{
    Vanish = 1,
    Innate = 2,
    MoveToCenter = 4,
    Lazy = 8,
    EndTurn = 16,
    Corrupted = 32,
    Starter = 64,
    OnlyInWeekly = 128
}

public enum EventActivation { None, BeginTurn, EndTurn, CastCard, Hitted, Killed }

public enum SpecialValueModifierName { None, AuracurseSetCharges, HealthPercent }
