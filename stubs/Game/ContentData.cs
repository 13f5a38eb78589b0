// Stand-in for the game's content assets: each type that the plugin imports from JSON, with the members
// that the plugin reads or sets by name, and an Id on the others.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Enums;
using UnityEngine;

public class AuraCurseData : ScriptableObject
{
    public string Id;
    public string ACName;
}

public class KeyNotesData : ScriptableObject
{
    public string Id;
}

public class TraitData : ScriptableObject
{
    public string Id;
    public string TraitName;
    public string Description;
    public List<KeyNotesData> KeyNotes;
    public List<EventActivation> Activations;
    public CardDataNew TraitCard;

    /// <summary>Takes the name and description from the game's texts.</summary>
    public void SetNameAndDescription()
    {
        string name = Texts.Instance.GetText(Id, "traits");
        if (name != "") TraitName = name;
        string description = Texts.Instance.GetText(Id + "_description", "traits");
        if (description != "") Description = description;
    }
}

public class HeroCards
{
    public CardDataNew Card;
    public int UnitsInDeck;
}

public class SubClassData : ScriptableObject
{
    public string SubClassName;
    public bool Blocked;
    public bool MainCharacter;
    public bool InitialUnlock;
    public HeroClass HeroClassSecondary;
    public HeroClass HeroClassThird;
    public string SourceCharacterName;
    public CardDataNew[] CardsSingularity;
    public ItemData Item;
    public TraitData Trait0, Trait1A, Trait1B, Trait2A, Trait2B, Trait3A, Trait3B, Trait4A, Trait4B;
    public HeroCards[] Cards;

    /// <summary>The level at which the subclass offers the trait: 1 to 4, or 0 for Trait0 and any other trait.</summary>
    public int GetTraitLevel(string traitName)
    {
        TraitData[] slots = { Trait0, Trait1A, Trait1B, Trait2A, Trait2B, Trait3A, Trait3B, Trait4A, Trait4B };
        for (int i = 1; i < slots.Length; i++)
            if (slots[i] != null && string.Equals(slots[i].Id, traitName, StringComparison.OrdinalIgnoreCase)) return (i + 1) / 2;
        return 0;
    }
}

public class ItemData : ScriptableObject
{
    public string Id;
    public EventActivation Activation;
    public AudioClip ItemSound;
    public Sprite SpriteBossDrop;
    public CardDataNew CardToGain;
    public List<CardDataNew> CardToGainList;
    public bool IsEnchantment;
    public int DestroyAfterUses;
    public AuraCurseData AuraCurseSetted;
    public AuraCurseData AuracurseGain1;
    public int AuracurseGainValue1;
    public AuraCurseData AuracurseBonus1;
    public SpecialValues AuracurseGain1SpecialValue, AuracurseGain2SpecialValue, AuracurseGain3SpecialValue;
    public SpecialValues DttSpecialValues1, DttSpecialValues2, HealQuantitySpecialValue;

    /// <summary>The value after the item's special value; the stand-in has no modifiers of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetModifiedValue(int value, SpecialValues specialValues, ItemData itemData, Character target)
    {
        return value;
    }
}

public class NPCData : ScriptableObject
{
    public string Id;
    public GameObject GameObjectAnimated;
}

public class PerkData : ScriptableObject { public string Id; }
public class PerkNodeData : ScriptableObject { public string Id; }
public class LootData : ScriptableObject { public string Id; }
public class CardbackData : ScriptableObject { public string Id; }
public class SkinData : ScriptableObject { public string Id; }
public class PackData : ScriptableObject { public string Id; }
public class EventData : ScriptableObject { public string Id; }
public class EventRequirementData : ScriptableObject { public string Id; }
public class CombatData : ScriptableObject { public string Id; }
public class ZoneData : ScriptableObject { public string Id; }
public class ChallengeTrait : ScriptableObject { public string Id; }
public class ChallengeData : ScriptableObject { public string Id; }
public class CorruptionPackData : ScriptableObject { public string Id; }
public class CardPlayerPackData : ScriptableObject { public string Id; }
public class CardPlayerPairsPackData : ScriptableObject { public string Id; }
public class CinematicData : ScriptableObject { public string Id; }
