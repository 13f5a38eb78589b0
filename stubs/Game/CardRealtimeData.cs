// Stand-in for the game's runtime card (built from a card asset) and its description builder.
using System.Collections.Generic;
using System.Text;
using Cards;
using Cards.Data;
using Cards.Data.Effects;
using Enums;
using UnityEngine;

public class CardRealtimeData
{
    private readonly CardDataNew card;
    private CustomFlags flags;

    public CardRealtimeData(CardDataNew card, string id)
    {
        this.card = card;
        Id = id;
        CardName = card.cardName;
        Fluff = card.description.fluff;
        flags = card.customFlags;
    }

    public string Id { get; }
    public string CardName { get; set; }
    public string Fluff { get; set; }
    public string DescriptionNormalized { get; set; }
    public string UpgradedFrom { get { return card.upgrade.upgradedFrom; } }
    public CardUpgraded CardUpgraded { get { return card.upgrade.cardUpgraded; } }
    public CardClass CardClass { get { return card.cardClass; } }
    public int EnergyCost { get { return card.energyCost; } }
    public ItemData Item { get { return card.item; } }
    public ItemData ItemEnchantment { get { return card.itemEnchantment; } }
    public Sprite Sprite { get { return card.description.sprite; } }
    public List<KeyNotesData> KeyNotes { get; private set; }
    public List<DamageEffectData> DamageOriginal { get { return card.damage; } }
    public AuraData Auras { get { return card.auras; } }
    public List<CurseEffectData> Curses { get { return card.curses; } }
    public int DrawCard { get { return card.cardManagement.drawCard; } }
    public int AddCard { get { return card.cardManagement.addCard; } }

    public List<CardType> GetCardTypes()
    {
        List<CardType> types = new List<CardType> { card.cardType };
        if (card.cardTypeAux != null) types.AddRange(card.cardTypeAux);
        return types;
    }

    /// <summary>Takes the card's key notes once the card is complete.</summary>
    public void PostInit()
    {
        KeyNotes = new List<KeyNotesData>(card.description.keyNotes ?? new List<KeyNotesData>());
    }
}

namespace Cards.Utility
{
    public static class CardDescriptionUtility
    {
        /// <summary>
        /// Writes a plain description made from the card's effects: damage, a sprite tag named by the
        /// ACName of each aura and curse, and the "cardsXEqualsYour" text for an item that sets charges.
        /// </summary>
        public static void SetDescriptionNew(CardRealtimeData cardData, bool forceDescription, Character character, bool includeInSearch)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DamageEffectData d in cardData.DamageOriginal ?? new List<DamageEffectData>())
                sb.Append("Deal ").Append(d.Damage).Append(' ').Append(d.DamageType).Append(" damage. ");
            foreach (AuraEffectData a in (cardData.Auras == null ? null : cardData.Auras.Auras) ?? new List<AuraEffectData>())
                sb.Append("Apply ").Append(a.Charges).Append(" <sprite name=").Append(a.Aura.ACName).Append(">. ");
            foreach (CurseEffectData c in cardData.Curses ?? new List<CurseEffectData>())
                sb.Append("Apply ").Append(c.Charges).Append(" <sprite name=").Append(c.Curse.ACName).Append(">. ");
            ItemData item = cardData.ItemEnchantment ?? cardData.Item;
            SpecialValues sv = item == null ? default(SpecialValues) : item.AuracurseGain1SpecialValue;
            if (sv.Use && sv.Name == SpecialValueModifierName.AuracurseSetCharges && item.AuraCurseSetted != null)
                sb.Append(string.Format(Texts.Instance.GetText("cardsXEqualsYour", ""), "<sprite name=" + item.AuraCurseSetted.ACName + ">"));
            cardData.DescriptionNormalized = sb.ToString().Trim();
            Globals.Instance.CardsDescriptionNormalized[cardData.Id] = cardData.DescriptionNormalized;
        }
    }
}
