// Stand-in for the game's Globals: its content dictionaries, the content routine that loads a small set
// of the game's own content, and the lookups and clean-ups the plugin calls or patches.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cards;
using Cards.Utility;
using Enums;
using UnityEngine;
using UnityEngine.U2D.Animation;

public class Globals : MonoBehaviour
{
    public static Globals Instance { get; private set; }

    public string CurrentLang = "en";
    public Dictionary<string, string> CardsDescriptionNormalized { get; } = new Dictionary<string, string>();

    internal Dictionary<string, CardDataNew> _CardsSource = new Dictionary<string, CardDataNew>();
    internal Dictionary<string, CardRealtimeData> _Cards = new Dictionary<string, CardRealtimeData>();
    internal Dictionary<string, TraitData> _TraitsSource = new Dictionary<string, TraitData>();
    internal Dictionary<string, TraitData> _Traits = new Dictionary<string, TraitData>();
    internal Dictionary<string, SubClassData> _SubClassSource = new Dictionary<string, SubClassData>();
    internal Dictionary<string, SubClassData> _SubClass = new Dictionary<string, SubClassData>();
    internal Dictionary<string, AuraCurseData> _AurasCursesSource = new Dictionary<string, AuraCurseData>();
    internal Dictionary<string, AuraCurseData> _AurasCurses = new Dictionary<string, AuraCurseData>();
    internal Dictionary<string, NPCData> _NPCsSource = new Dictionary<string, NPCData>();
    internal Dictionary<string, NPCData> _NPCs = new Dictionary<string, NPCData>();
    internal Dictionary<string, ItemData> _ItemDataSource = new Dictionary<string, ItemData>();
    internal Dictionary<string, PerkData> _PerksSource = new Dictionary<string, PerkData>();
    internal Dictionary<string, PerkNodeData> _PerksNodesSource = new Dictionary<string, PerkNodeData>();
    internal Dictionary<string, LootData> _LootDataSource = new Dictionary<string, LootData>();
    internal Dictionary<string, CardbackData> _CardbackDataSource = new Dictionary<string, CardbackData>();
    internal Dictionary<string, SkinData> _SkinDataSource = new Dictionary<string, SkinData>();
    internal Dictionary<string, PackData> _PackDataSource = new Dictionary<string, PackData>();
    internal Dictionary<string, EventData> _Events = new Dictionary<string, EventData>();
    internal Dictionary<string, EventRequirementData> _Requirements = new Dictionary<string, EventRequirementData>();
    internal Dictionary<string, CombatData> _CombatDataSource = new Dictionary<string, CombatData>();
    internal Dictionary<string, ZoneData> _ZoneDataSource = new Dictionary<string, ZoneData>();
    internal Dictionary<string, ChallengeTrait> _ChallengeTraitsSource = new Dictionary<string, ChallengeTrait>();
    internal Dictionary<string, ChallengeData> _WeeklyDataSource = new Dictionary<string, ChallengeData>();
    internal Dictionary<string, CorruptionPackData> _CorruptionPackDataSource = new Dictionary<string, CorruptionPackData>();
    internal Dictionary<string, CardPlayerPackData> _CardPlayerPackDataSource = new Dictionary<string, CardPlayerPackData>();
    internal Dictionary<string, CardPlayerPairsPackData> _CardPlayerPairsPackDataSource = new Dictionary<string, CardPlayerPairsPackData>();
    internal Dictionary<string, CinematicData> _Cinematics = new Dictionary<string, CinematicData>();
    internal Dictionary<string, KeyNotesData> _KeyNotes = new Dictionary<string, KeyNotesData>();
    internal Dictionary<CardClass, List<string>> _CardListByClass = new Dictionary<CardClass, List<string>>();
    internal Dictionary<CardType, List<string>> _CardListByType = new Dictionary<CardType, List<string>>();
    internal Dictionary<CardClass, List<string>> _CardListNotUpgradedByClass = new Dictionary<CardClass, List<string>>();
    internal Dictionary<string, List<string>> _CardListByClassType = new Dictionary<string, List<string>>();
    internal Dictionary<string, int> _CardEnergyCost = new Dictionary<string, int>();
    internal List<string> _CardListNotUpgraded = new List<string>();

    /// <summary>The content routine's steps, in the order it yields between them.</summary>
    private static readonly string[] ContentSteps =
    {
        "Cards", "Heroes", "SubClass", "NPCs", "CharClones", "AuraCurses", "CardClones",
        "Traits", "Perks", "PerkNodes", "Events", "Requirements", "Combats", "NodeEvents",
        "TierRewards", "Items", "Loot", "Packs", "Skins", "Cardbacks", "CorruptionPacks",
        "CardPlayerPacks", "CardPlayerPairs", "Cinematics", "Zones", "ChallengeTraits",
        "SaveText(final)", "End"
    };

    private void Awake()
    {
        Instance = this;
    }

    public Coroutine CreateGameContent()
    {
        return StartCoroutine(CreateGameContentRoutine());
    }

    private IEnumerator CreateGameContentRoutine()
    {
        for (int i = 0; i < ContentSteps.Length; i++)
        {
            if (i > 0) yield return null;
            LoadContent(ContentSteps[i]);
        }
    }

    /// <summary>Loads the game's own content for one step of the routine.</summary>
    private void LoadContent(string step)
    {
        switch (step)
        {
            case "Cards":
                Resources.Add("Sounds/slash", new AudioClip { name = "slash" });
                Resources.Add("Sprites/amulet_icon", new Sprite { name = "amulet_icon" });
                CardDataNew strike = NewCard("strike", "Strike", 6, CardUpgraded.No);
                strike.upgrade.upgradesTo1 = "strikea";
                strike.description.sprite = new Sprite { name = "strike_art" };
                strike.description.fluff = "A plain blow.";
                CardDataNew strikeA = NewCard("strikea", "Strike", 9, CardUpgraded.A);
                strikeA.upgrade.upgradedFrom = "strike";
                break;
            case "Heroes":
                Resources.Add("Heroes/WardenHero", new GameObject("WardenHero"));
                break;
            case "SubClass":
                string[] slots = { "root", "1a", "1b", "2a", "2b", "3a", "3b", "4a", "4b" };
                TraitData[] traits = slots.Select(s => NewTrait("warden" + s)).ToArray();
                traits[1].TraitCard = _CardsSource["strike"];
                ItemData amulet = ScriptableObject.CreateInstance<ItemData>();
                amulet.Id = "amulet";
                _ItemDataSource[amulet.Id] = amulet;
                SubClassData warden = ScriptableObject.CreateInstance<SubClassData>();
                warden.SubClassName = "Warden";
                warden.Blocked = true;
                warden.HeroClassSecondary = HeroClass.Mage;
                warden.SourceCharacterName = "warden";
                warden.Item = amulet;
                warden.Trait0 = traits[0]; warden.Trait1A = traits[1]; warden.Trait1B = traits[2]; warden.Trait2A = traits[3]; warden.Trait2B = traits[4];
                warden.Trait3A = traits[5]; warden.Trait3B = traits[6]; warden.Trait4A = traits[7]; warden.Trait4B = traits[8];
                warden.Cards = new[] { new HeroCards { Card = _CardsSource["strike"], UnitsInDeck = 4 } };
                warden.CardsSingularity = Enumerable.Repeat(_CardsSource["strike"], 15).ToArray();
                _SubClassSource["warden"] = warden;
                _SubClass["warden"] = Instantiate(warden);
                break;
            case "NPCs":
                GameObject goblinGo = new GameObject("GoblinAnim");
                GameObject body = new GameObject("Body");
                body.transform.SetParent(goblinGo.transform);
                body.AddComponent<SpriteRenderer>().sprite = new Sprite { name = "goblin_body" };
                body.AddComponent<SpriteSkin>();
                Resources.Add("Characters/GoblinAnim", goblinGo);
                NPCData goblin = ScriptableObject.CreateInstance<NPCData>();
                goblin.Id = "goblin";
                goblin.GameObjectAnimated = goblinGo;
                _NPCsSource[goblin.Id] = goblin;
                break;
            case "CharClones":
                foreach (KeyValuePair<string, NPCData> npc in _NPCsSource) _NPCs[npc.Key] = npc.Value;
                break;
            case "AuraCurses":
                AddAuraCurse("fortify", "Stone Skin");
                AddAuraCurse("burn", "Burn");
                break;
            case "CardClones":
                foreach (KeyValuePair<string, CardDataNew> card in _CardsSource)
                {
                    _Cards[card.Key] = new CardRealtimeData(card.Value, card.Key);
                    CardDescriptionUtility.SetDescriptionNew(_Cards[card.Key], true, null, false);
                }
                break;
            case "Traits":
                CreateTraitClones();
                break;
        }
    }

    private CardDataNew NewCard(string id, string name, int damage, CardUpgraded upgraded)
    {
        CardDataNew card = ScriptableObject.CreateInstance<CardDataNew>();
        card.id = card.internalId = id;
        card.cardName = card.name = name;
        card.cardClass = CardClass.Warrior;
        card.cardType = CardType.Attack;
        card.energyCost = 1;
        card.playable = true;
        card.upgrade.cardUpgraded = upgraded;
        card.damage = new List<DamageEffectData> { new DamageEffectData { Damage = damage, DamageType = DamageType.Slashing } };
        _CardsSource[id] = card;
        return card;
    }

    private TraitData NewTrait(string id)
    {
        TraitData trait = ScriptableObject.CreateInstance<TraitData>();
        trait.Id = id;
        trait.SetNameAndDescription();
        _TraitsSource[id] = trait;
        return trait;
    }

    private void AddAuraCurse(string id, string acName)
    {
        AuraCurseData ac = ScriptableObject.CreateInstance<AuraCurseData>();
        ac.Id = id;
        ac.ACName = acName;
        _AurasCursesSource[id] = ac;
        _AurasCurses[id] = ac;
    }

    public AuraCurseData GetAuraCurseData(string id)
    {
        AuraCurseData ac;
        return _AurasCurses.TryGetValue(id.ToLowerInvariant(), out ac) ? ac : null;
    }

    public ItemData GetItemData(string id)
    {
        ItemData item;
        return _ItemDataSource.TryGetValue(id.ToLowerInvariant(), out item) ? item : null;
    }

    /// <summary>Rebuilds the runtime traits as copies of the source traits.</summary>
    public void CreateTraitClones()
    {
        _Traits.Clear();
        foreach (KeyValuePair<string, TraitData> trait in _TraitsSource) _Traits[trait.Key] = Instantiate(trait.Value);
    }

    /// <summary>Drops the card data made for the scene being left; the stand-in makes none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CleanInstantiatedCardData()
    {
    }

    /// <summary>Releases cached assets; the stand-in caches none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseCache()
    {
    }
}
