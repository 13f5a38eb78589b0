// Stand-in for the game's characters and item effects: aura charges, heroes with their trait slots, the
// item effect that an enchantment runs, and the special values it reads.
using System;
using System.Collections.Generic;

public struct SpecialValues
{
    public bool Use;
    public SpecialValueModifierName Name;
    public float Multiplier;
}

public static class Functions
{
    public static int FuncRoundToInt(float value)
    {
        return (int)Math.Round(value);
    }
}

public class Character
{
    public readonly Dictionary<string, int> AuraCharges = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public int GetAuraCharges(string id)
    {
        int charges;
        return AuraCharges.TryGetValue(id, out charges) ? charges : 0;
    }
}

public class HeroData
{
    public SubClassData HeroSubClass;
}

public class Hero : Character
{
    /// <summary>Trait0, 1A, 1B, 2A, 2B, 3A, 3B, 4A, 4B.</summary>
    public string[] Traits = new string[9];
    public HeroData HeroData;
    public string SubclassName;

    /// <summary>A trait without a level in the subclass goes into slot 0 when that slot is empty.</summary>
    public void AssignTrait(string traitName)
    {
        if (HeroData.HeroSubClass.GetTraitLevel(traitName) == 0 && string.IsNullOrEmpty(Traits[0])) Traits[0] = traitName;
    }
}

public class Item
{
    /// <summary>Gives the target the item's first aura or curse, as many charges as the item's value comes to.</summary>
    public void DoItemData(Character target, string itemName, int auxInt, CardRealtimeData cardItem, string itemType, ItemData itemData,
        Character character, int order, CardRealtimeData castedCard, EventActivation theEvent)
    {
        if (itemData.AuracurseGain1 == null) return;
        int charges = itemData.GetModifiedValue(itemData.AuracurseGainValue1, itemData.AuracurseGain1SpecialValue, null, null);
        target.AuraCharges[itemData.AuracurseGain1.Id] = target.GetAuraCharges(itemData.AuracurseGain1.Id) + charges;
    }
}
