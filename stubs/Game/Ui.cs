// Stand-in for the game's texts, trait roll-overs and popup, hero selection screen, scene changes and
// town: what a player's action would call, with the least that lets the plugin's patches show.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Texts
{
    public static Texts Instance { get; } = new Texts();

    /// <summary>The game's own texts, under "&lt;context&gt;_&lt;key&gt;", or the key alone for no context.</summary>
    private readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "cards_c_strike_name", "Strike" },
        { "cards_c_strike_fluff", "A plain blow." },
        { "cardsXEqualsYour", "X equals your {0} charges" },
        { "cardsXEqualsTarget", "X equals the target's {0} charges" },
        { "traits_wardenroot", "Warden's Root" },
        { "traits_wardenroot_description", "Start with 2 Stone Skin." },
        { "traits_warden1a", "Shield Wall" }
    };

    public void SetText(string key, string text) { texts[key] = text; }

    /// <summary>The text, or "" when the game has none.</summary>
    public string GetText(string key, string context)
    {
        string text;
        return texts.TryGetValue(string.IsNullOrEmpty(context) ? key : context.ToLowerInvariant() + "_" + key, out text) ? text : "";
    }
}

public class PopupManager
{
    public static PopupManager Instance { get; } = new PopupManager();

    /// <summary>What the popup shows.</summary>
    public string Text { get; private set; }

    public void SetTrait(TraitData traitData, bool fromTraitsTab)
    {
        Text = traitData.TraitName + ": " + traitData.Description + " (" + traitData.KeyNotes.Count + " key notes, " + traitData.Activations.Count + " activations)";
    }
}

public class TraitRollOver : MonoBehaviour
{
    private TraitData traitData;

    public void SetTrait(TraitData traitData, int level) { this.traitData = traitData; }

    public void SetTrait(string traitName, int level) { Globals.Instance._Traits.TryGetValue(traitName.ToLowerInvariant(), out traitData); }

    public void OnMouseEnter() { PopupManager.Instance.SetTrait(traitData, false); }
}

public class HeroSelectionManager : MonoBehaviour
{
    private TraitRollOver _Trait0RO, _Trait1ARO, _Trait1BRO, _Trait2ARO, _Trait2BRO, _Trait3ARO, _Trait3BRO, _Trait4ARO, _Trait4BRO;

    private void Awake()
    {
        _Trait0RO = Row(); _Trait1ARO = Row(); _Trait1BRO = Row(); _Trait2ARO = Row(); _Trait2BRO = Row();
        _Trait3ARO = Row(); _Trait3BRO = Row(); _Trait4ARO = Row(); _Trait4BRO = Row();
    }

    private TraitRollOver Row()
    {
        GameObject row = new GameObject("TraitRow");
        row.transform.SetParent(transform);
        row.AddComponent<BoxCollider2D>().enabled = false;
        return row.AddComponent<TraitRollOver>();
    }

    /// <summary>Shows the subclass's traits in the trait rows.</summary>
    public void TraitsTabUpdate(SubClassData subClass)
    {
        TraitRollOver[] rows = { _Trait0RO, _Trait1ARO, _Trait1BRO, _Trait2ARO, _Trait2BRO, _Trait3ARO, _Trait3BRO, _Trait4ARO, _Trait4BRO };
        TraitData[] traits = { subClass.Trait0, subClass.Trait1A, subClass.Trait1B, subClass.Trait2A, subClass.Trait2B, subClass.Trait3A, subClass.Trait3B, subClass.Trait4A, subClass.Trait4B };
        for (int i = 0; i < rows.Length; i++) rows[i].SetTrait(traits[i], i);
    }
}

public class GameManager
{
    /// <summary>Leaves the current scene: cleans the card data, releases the cache and loads the scene.</summary>
    public void ChangeScene(string scene)
    {
        Globals.Instance.CleanInstantiatedCardData();
        Globals.Instance.ReleaseCache();
        SceneManager.LoadScene(scene);
    }
}

public class TownManager : MonoBehaviour
{
    /// <summary>Sets up the town once its scene is loaded; the stand-in's town has nothing to set up.</summary>
    public void Start()
    {
    }
}
