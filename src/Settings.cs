using BoneLib.BoneMenu;
using UnityEngine;

namespace QuestFreecam;

internal enum ToggleCombo
{
    // First, so it is the fallback that FreecamInput.TryChord names.
    LeftGripClick,
    RightGripClick,
    LeftYTrigger,
    RightBTrigger,
}

internal enum TurnMode
{
    Smooth,
    Snap,
}

/// <summary>
/// The player's choices, edited on the BoneMenu page "Quest Freecam". Values last for the game
/// session; nothing is saved.
/// </summary>
internal sealed class Settings
{
    private Page? _page;

    public bool Enabled { get; set; } = true;
    public ToggleCombo Combo { get; set; } = ToggleCombo.LeftGripClick;
    public bool Freeze { get; set; } = true;
    public bool FullAvatar { get; set; } = true;
    public bool IgnoreEffects { get; set; } = true;
    public TurnMode Turn { get; set; } = TurnMode.Smooth;
    /// <summary>Degrees a second.</summary>
    public float TurnSpeed { get; set; } = 90f;
    /// <summary>Metres a second.</summary>
    public float Speed { get; set; } = 3f;
    /// <summary>Seconds; 0 means no smoothing.</summary>
    public float Smoothing { get; set; } = 0.1f;

    /// <summary>
    /// Builds the page once, as soon as BoneMenu's root exists. Each element sets its value and then
    /// calls changed.
    /// </summary>
    public void EnsureMenu(Action toggle, Action changed)
    {
        if (_page is not null || Page.Root is null) return;
        Action<T> Set<T>(Action<T> set) => value => { set(value); changed(); };
        _page = Page.Root.CreatePage("Quest Freecam", Color.yellow);
        _page.CreateFunction("Toggle Freecam", Color.green, toggle);
        _page.CreateBool("Enabled", Color.white, Enabled, Set<bool>(value => Enabled = value));
        _page.CreateEnum("Toggle Combo", Color.white, Combo, Set<Enum>(value => Combo = (ToggleCombo)value));
        _page.CreateBool("Freeze Player", Color.white, Freeze, Set<bool>(value => Freeze = value));
        _page.CreateBool("Full Avatar", Color.white, FullAvatar, Set<bool>(value => FullAvatar = value));
        _page.CreateBool("Ignore Effects", Color.white, IgnoreEffects, Set<bool>(value => IgnoreEffects = value));
        _page.CreateEnum("Turn Mode", Color.white, Turn, Set<Enum>(value => Turn = (TurnMode)value));
        _page.CreateFloat("Turn Speed", Color.white, TurnSpeed, 15f, 15f, 360f, Set<float>(value => TurnSpeed = value));
        _page.CreateFloat("Speed", Color.white, Speed, 0.5f, 0.5f, 20f, Set<float>(value => Speed = value));
        _page.CreateFloat("Smoothing", Color.white, Smoothing, 0.05f, 0f, 1f, Set<float>(value => Smoothing = value));
    }

    /// <summary>Takes the page off the menu again.</summary>
    public void RemoveMenu()
    {
        if (_page is null) return;
        Menu.DestroyPage(_page);
        _page = null;
    }
}
