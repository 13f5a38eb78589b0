// Stand-in for the game's card asset (the new card model) and its data classes: the fields that the
// plugin's card importer writes by name, and the members the plugin and the game stand-in read.
using System.Collections.Generic;
using Cards;
using Cards.Data;
using Cards.Data.Effects;
using Enums;
using UnityEngine;

public class CardDataNew : ScriptableObject
{
    internal string id, internalId, cardName, baseCard, sku, effectRequired;
    internal int maxInDeck, energyCost, grantStanza, damageEnergyBonus, pushTarget, pullTarget, acEnergyBonusQuantity, acEnergyBonus2Quantity;
    internal float selfKillHiddenSeconds;
    internal bool playable, autoplayDraw, autoplayEndTurn, ignoreStealth;
    internal CardRarity cardRarity;
    internal CardType cardType;
    internal CardClass cardClass;
    internal CardType[] cardTypeAux;
    internal SpecialCardEnum specialCardEnum;
    internal CustomFlags customFlags;
    internal AuraCurseData acEnergyBonus, acEnergyBonus2;
    internal ItemData item, itemEnchantment;
    internal DescriptionData description = new DescriptionData();
    internal CardTargetData targetData = new CardTargetData();
    internal UpgradeData upgrade = new UpgradeData();
    internal RepeatCastData repeatCast = new RepeatCastData();
    internal CardManagementData cardManagement = new CardManagementData();
    internal InGameEffectsData inGameEffects = new InGameEffectsData();
    internal List<DamageEffectData> damage;
    internal AuraData auras = new AuraData();
    internal List<CurseEffectData> curses;
    internal HealData heal = new HealData();
    internal SelfHealthLossData selfHealthLoss = new SelfHealthLossData();
    internal AuraCurseDispelData auraCurseDispels = new AuraCurseDispelData();
    internal List<EnergyRechargeData> energyRecharges;
    internal SummonData summon = new SummonData();
    internal SpecialValueData cardSpecialValue;
    internal PetData petData = new PetData();
    internal SoundData sounds = new SoundData();
    internal CopyAurasData copyAurasData = new CopyAurasData();
    internal ParodyData parodyData = new ParodyData();
    internal EchoData echoData = new EchoData();

    public string Id { get { return id; } }
    public string CardName { get { return cardName; } }
    public DescriptionData Description { get { return description; } }
    public UpgradeData Upgrade { get { return upgrade; } }
    public List<DamageEffectData> Damage { get { return damage; } }
    public ItemData ItemEnchantment { get { return itemEnchantment; } }
}

namespace Cards
{
    public enum DamageTarget { Target, Caster, Sides }

    public class DamageEffectData
    {
        public int Damage;
        public DamageType DamageType;
        public DamageTarget DamageTarget;
        public bool IgnoreBlock;
        public SpecialValueData SpecialValue;
    }

    public class SpecialValueData
    {
        public enum OperationType { Add, Multiply }

        public AuraCurseData AuraCurse;
        public CardSpecialValueType Type;
        public float Modifier;
        public OperationType Operation;
        public bool Global;

        public SpecialValueData() { }

        public SpecialValueData(AuraCurseData auraCurse, CardSpecialValueType type, float modifier, OperationType operation, bool global)
        {
            AuraCurse = auraCurse;
            Type = type;
            Modifier = modifier;
            Operation = operation;
            Global = global;
        }
    }
}

namespace Cards.Data
{
    public class DescriptionData
    {
        internal string fluff, descriptionId, description, descriptionNormalized, preDescriptionId, postDescriptionId;
        internal float fluffPercent;
        internal bool flipSprite, showInTome, useDescriptionFromCard;
        internal List<string> relatedCards;
        internal Sprite sprite;
        internal string[] preDescriptionArgs, descriptionArgs, postDescriptionArgs;
        internal List<KeyNotesData> keyNotes = new List<KeyNotesData>();

        public Sprite Sprite { get { return sprite; } }
    }

    public class CardTargetData
    {
        internal TargetSide targetSide;
        internal TargetType targetType;
        internal TargetPosition targetPosition;
    }

    public class UpgradeData
    {
        internal string upgradesTo1, upgradesTo2, upgradedFrom;
        internal CardUpgraded cardUpgraded;
        internal CardDataNew upgradesToRare;

        public CardDataNew UpgradesToRare { get { return upgradesToRare; } }
    }

    public class RepeatCastData
    {
        internal int effectRepeat, effectRepeatEnergyBonus, effectRepeatMaxBonus, effectRepeatModificator;
        internal float effectRepeatDelay;
        internal EffectRepeatTarget effectRepeatTarget;
    }

    public class CardManagementData
    {
        internal int drawCard, discardCard, addCard, addCardChoose, addCardReducedCost, lookCards, lookCardsDiscardUpTo, lookCardsVanishUpTo;
        internal SpecialValueData drawCardSpecialValue;
        internal CardType discardCardType, addCardType;
        internal CardType[] discardCardTypeAux, addCardTypeAux;
        internal bool discardCardAutomatic, addCardOnlyCheckAuxTypes, addCardCostTurn, addCardVanish;
        internal CardPlace discardCardPlace, addCardPlace;
        internal CardFrom addCardFrom;
        internal string addCardId;
        internal CardDataNew[] addCardList;
        internal List<CardDataNew> AddCardListBasedOnHeroClass;
        internal List<CardType> AddCardTypeBasedOnHeroClass;
    }

    public class InGameEffectsData
    {
        internal string effectCaster, effectTarget, effectPreAction, effectTrail;
        internal bool effectCasterRepeat, effectTrailRepeat, effectCastCenter;
        internal float effectPostCastDelay, effectPostTargetDelay, effectTrailSpeed;
        internal EffectTrailAngle effectTrailAngle;
        internal int goldGainQuantity, shardsGainQuantity;
    }

    public enum AuraTarget { Target, Caster }
    public enum CurseTarget { Target, Caster }
    public enum HealType { Normal, HealPerDamageDonation }
    public enum HealTarget { Target, Caster, Sides }

    public class AuraEffectData
    {
        public AuraCurseData Aura;
        public int Charges;
        public AuraTarget Target;
        public SpecialValueData SpecialValue;
    }

    public class CurseEffectData
    {
        public AuraCurseData Curse;
        public int Charges;
        public CurseTarget Target;
        public SpecialValueData SpecialValue;
    }

    public class HealEffectData
    {
        public int Heal;
        public HealType HealType;
        public HealTarget HealTarget;
        public SpecialValueData SpecialValue;
    }

    public class HealData
    {
        internal List<HealEffectData> healEffects;
        internal int healEnergyBonus;
    }

    public class SelfHealthLossData
    {
        internal int selfHealthLoss;
        internal SpecialValueData specialValue;
    }

    public class AuraCurseDispelData
    {
        internal int healCurses, dispelAuras, transferCurses, stealAuras, increaseAuras, increaseCurses, reduceAuras, reduceCurses;
        internal List<AuraCurseData> healAuraCurses;
        internal AuraCurseData healAuraCurseSelf;
    }

    public class EnergyRechargeData
    {
        public enum TargetType { Caster, Target }

        public int EnergyRecharge;
        public TargetType Target;
        public SpecialValueData EnergyRechargeSpecialValue;
    }

    public class SummonAuraData
    {
        public AuraCurseData Aura;
        public int Charges;
    }

    public class SummonData
    {
        internal int summonUnitNum;
        internal NPCData summonUnit;
        internal List<SummonAuraData> summonAuras;
    }

    public class PetData
    {
        internal bool isPetAttack, isPetCast, killPet, petFront, petInvert;
    }

    public class SoundData
    {
        internal AudioClip soundHit, soundRelease;
    }

    public class CopyAurasData
    {
    }

    public class ParodyData
    {
    }

    public class EchoData
    {
    }
}

namespace Cards.Data.Effects
{
    public class AuraData
    {
        internal List<AuraEffectData> auras;

        public List<AuraEffectData> Auras { get { return auras; } }
    }
}
