using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

[assembly: MelonLoader.MelonInfo(typeof(QuestFreecam.FreecamController), "QuestFreecam", "1.0.0", null)]
[assembly: MelonLoader.MelonGame("Stress Level Zero", "BONELAB")]

namespace QuestFreecam;

/// <summary>
/// Owns at most one mounted FreecamRig. A toggle is queued in _pendingUntil and mounts only once a
/// current binding, a head pose, focus and an unpaused rig all exist together.
/// </summary>
public sealed class FreecamController : MelonLoader.MelonMod
{
    internal static FreecamController? Instance { get; private set; }

    private readonly PressEdge _toggleEdge = new();
    private readonly PressEdge _leftSnap = new();
    private readonly PressEdge _rightSnap = new();

    private Settings? _settings;
    private RigBinding? _candidate;
    private RigManager? _lastRig;
    private RigManager? _retiredRig;
    private FreecamRig? _rig;
    private AvatarVisibilityUnlocker? _avatar;
    private OverlaySuppressor? _overlays;
    private int _originalMask;
    private double? _pendingUntil;
    private double _scanAt;
    private double _fallbackAt;
    private bool _waitingForLevel;
    private bool _ready;
    private bool _nativeFailure;
    private ToggleCombo _lastCombo;
    private System.Reflection.EventInfo? _referencesFound;
    private Delegate? _referencesCallback;

    public override void OnInitializeMelon()
    {
        _settings = new Settings();
        try
        {
            // Instance and _ready are set only after every hook is installed, so patches and
            // OnUpdate stay inert until then. A failure part-way runs OnDeinitializeMelon to undo
            // what was installed.
            HarmonyInstance.PatchAll(typeof(FreecamController).Assembly);
            BoneLib.Hooking.OnLevelLoading += LevelLoading;
            BoneLib.Hooking.OnLevelLoaded += LevelLoaded;
            BoneLib.Hooking.OnLevelUnloaded += LevelUnloaded;
            BoneLib.Hooking.OnSwitchAvatarPrefix += AvatarChanging;
            BoneLib.Hooking.OnSwitchAvatarPostfix += AvatarChanged;
            BoneLib.Hooking.OnPlayerResurrected += PlayerResurrected;
            SubscribeReferencesFound();
            _lastCombo = _settings.Combo;
            Instance = this;
            _ready = true;
            RestartDiscovery();
            LoggerInstance.Msg("QuestFreecam ready. BoneMenu > Quest Freecam.");
        }
        catch (Exception error)
        {
            LoggerInstance.Error("Could not install QuestFreecam hooks: " + error.GetBaseException().Message);
            OnDeinitializeMelon();
        }
    }

    public override void OnUpdate()
    {
        if (!_ready) return;
        try
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // The eye-tracking callback only sets this flag. The reset itself happens here,
            // outside that callback.
            if (_nativeFailure)
            {
                _nativeFailure = false;
                Reset("native tracking changed");
            }
            if (_settings is not { Enabled: true } || !Application.isFocused)
            {
                Exit("disabled or headset focus lost");
                ClearIntent();
            }
            if (_rig is { } mounted && (!mounted.Binding.Current() || !mounted.Owned))
                Reset("local rig or stereo camera changed");

            if (now >= _scanAt)
            {
                // Rescans four times a second of real time. Setting _scanAt to 0 forces a scan on
                // the next frame.
                _scanAt = now + 0.25;
                _settings!.EnsureMenu(ToggleFromMenu, ApplySettings);
                Discover(now);
            }

            if (_settings is { Enabled: true } && Application.isFocused)
            {
                FreecamInput input = ReadInput();
                ToggleCombo combo = _settings.Combo;
                // A changed combo must be released once before it can fire, so buttons already
                // held for the new combo do not toggle.
                if (combo != _lastCombo) _toggleEdge.Reset();
                _lastCombo = combo;
                // A disconnected hand or a paused rig counts as unavailable. This clears the edge,
                // so a press made during pause needs a fresh release.
                bool toggleDown = input.TryChord(combo, out bool down) && !IsPaused();
                if (_toggleEdge.Read(down, toggleDown)) RequestToggle(now);
            }
            DeliverIntent(now);
        }
        catch (Exception error) { Fail(error); }
    }

    public override void OnLateUpdate()
    {
        FreecamRig? mounted = _rig;
        if (mounted is null) return;
        try
        {
            if (!mounted.Binding.Current() || !mounted.Owned || !HeadPose.TryRead(out HeadPose pose))
            {
                Reset("tracking unavailable");
                return;
            }
            // While paused, flight stops and snap edges reset, but the camera still follows the
            // head.
            if (IsPaused())
            {
                mounted.PauseFlight();
                _leftSnap.Reset();
                _rightSnap.Reset();
                mounted.ApplyPose(pose);
            }
            else
            {
                FreecamInput input = ReadInput();
                bool leftSnap = _leftSnap.Read(input.Left.Primary, input.Left.Connected);
                bool rightSnap = _rightSnap.Read(input.Right.Primary, input.Right.Connected);
                mounted.Fly(pose, input, _settings!, leftSnap || rightSnap, Time.unscaledDeltaTime);
            }
            _avatar?.Apply();
            _overlays?.Apply(Time.realtimeSinceStartupAsDouble);
        }
        catch (Exception error) { Fail(error); }
    }

    private static FreecamInput ReadInput()
    {
        var xr = MarrowGame.xr;
        return xr is null || xr.WasCollected ? default : new FreecamInput(
            HandInput.Read(xr.LeftController),
            HandInput.Read(xr.RightController));
    }
    private static bool IsPaused()
    {
        var rig = BoneLib.Player.ControllerRig;
        return Native.Alive(rig) && (rig.IsPaused || rig._isPlatformPaused);
    }

    private void Discover(double now)
    {
        var manager = BoneLib.Player.RigManager;
        // A rig retired by a level transition is ignored until the game reports a different one.
        if (!Native.Alive(manager) || Native.Same(manager, _retiredRig))
        {
            _candidate = null;
            return;
        }
        if (_rig is { } mounted)
        {
            var binding = mounted.Binding;
            // While mounted, only a Headset camera counts as a replacement, so a Main Camera
            // fallback cannot drop the camera.
            var replacement = RigBinding.FindCamera(binding.Manager, binding.Controls, allowMainCamera: false);
            if (Native.Alive(replacement) && !Native.Same(replacement, binding.Camera))
                Reset("the game supplied a replacement headset camera");
            return;
        }
        // A Main Camera is allowed only after _fallbackAt: 5 seconds after a restart on Android,
        // immediately elsewhere.
        _candidate = RigBinding.Find(manager, allowMainCamera: now >= _fallbackAt);
        if (_waitingForLevel && _candidate is not null)
        {
            _waitingForLevel = false;
            LoggerInstance.Msg("Recovered a new playable stereo rig.");
        }
        // _lastRig stays null during a transition, so BeginTransition does not retire a rig from
        // the wrong level.
        if (!_waitingForLevel) _lastRig = manager;
    }

    private void ToggleFromMenu()
    {
        try { RequestToggle(Time.realtimeSinceStartupAsDouble); }
        catch (Exception error) { Fail(error); }
    }

    private void RequestToggle(double now)
    {
        // Precedence: an active freecam exits, a queued request cancels, and only otherwise is a
        // new request queued.
        if (_rig is not null) { Exit("toggled off"); return; }
        if (_pendingUntil is not null) { _pendingUntil = null; LoggerInstance.Msg("Freecam request cancelled."); return; }
        if (!_ready || _settings is not { Enabled: true }) return;
        // A queued request expires after 12 seconds, e.g. queued at 100.0 s and dropped at 112.0
        // s.
        _pendingUntil = now + 12;
        _scanAt = 0;
        Discover(now);
        DeliverIntent(now);
        if (_pendingUntil is not null) LoggerInstance.Msg("Freecam queued until the headset rig and gameplay input are ready.");
    }
    private void DeliverIntent(double now)
    {
        if (_pendingUntil is not { } deadline) return;
        if (now >= deadline)
        {
            _pendingUntil = null;
            LoggerInstance.Warning("Freecam request expired while waiting for a playable headset.");
            return;
        }
        if (_waitingForLevel || _settings is not { Enabled: true } || !Application.isFocused || IsPaused()
            || _candidate is not { } binding || !binding.Current() || !HeadPose.TryRead(out HeadPose pose)) return;

        _pendingUntil = null;
        // Captured before the rig attaches, so an avatar unlocker created later still starts from
        // the pre-freecam mask.
        _originalMask = binding.Camera.cullingMask;
        var rig = new FreecamRig(binding, pose);
        _rig = rig;
        rig.Attach(pose, () => PostStockEyeTracking(rig));
        _leftSnap.Reset();
        _rightSnap.Reset();
        ApplySettings();
        // ApplySettings can fail and reset, leaving _rig null again.
        if (_rig is not null) LoggerInstance.Msg("Freecam active on " + binding.Camera.name + ".");
    }

    private void ApplySettings()
    {
        try
        {
            if (_settings is not { Enabled: true })
            {
                ClearIntent();
                Exit("disabled in BoneMenu");
                return;
            }
            FreecamRig? mounted = _rig;
            if (mounted is null) return;
            if (_settings.FullAvatar)
            {
                // Created on first use and kept while the option stays on. Turning it off restores
                // and discards it.
                _avatar ??= new AvatarVisibilityUnlocker(mounted.Binding, _originalMask);
                _avatar.Apply();
            }
            else
            {
                _avatar?.Restore(LogRestoreError);
                _avatar = null;
            }
            if (_settings.IgnoreEffects)
            {
                _overlays ??= new OverlaySuppressor(mounted.Binding.Camera);
                _overlays.Apply(Time.realtimeSinceStartupAsDouble);
            }
            else
            {
                _overlays?.Restore(LogRestoreError);
                _overlays = null;
            }
        }
        catch (Exception error) { Fail(error); }
    }

    private void LevelLoading(BoneLib.LevelInfo _) => BeginTransition();
    private void LevelUnloaded() => BeginTransition();
    private void BeginTransition()
    {
        // Loading and unloaded both arrive for one change, so the second only forces a rescan.
        if (_waitingForLevel) { _scanAt = 0; return; }
        // Prefers the mounted rig's manager, then the last known one, then whatever the game
        // reports now.
        RigManager? current = _rig?.Binding.Manager ?? _lastRig ?? BoneLib.Player.RigManager;
        if (Native.Alive(current)) _retiredRig = current;
        _lastRig = null;
        _waitingForLevel = true;
        Reset("level transition");
    }
    private void LevelLoaded(BoneLib.LevelInfo _)
    {
        // A load that arrives with no transition in progress drops any queued toggle.
        if (!_waitingForLevel && _lastRig is not null) ClearIntent();
        _waitingForLevel = false;
        InvalidateBinding("level loaded");
    }
    private void AvatarChanging(Avatar _) => InvalidateBinding("avatar changing");
    private void AvatarChanged(Avatar _) => InvalidateBinding("avatar changed");
    private void PlayerResurrected(RigManager manager)
    {
        // Respawns of other rigs are ignored.
        if (Native.Same(manager, BoneLib.Player.RigManager)) Reset("player respawned");
    }
    private void RestartDiscovery()
    {
        _scanAt = 0;
        _fallbackAt = Time.realtimeSinceStartupAsDouble + (Application.platform == RuntimePlatform.Android ? 5 : 0);
    }
    private void ClearIntent()
    {
        _pendingUntil = null;
        _toggleEdge.Reset();
    }
    private void Reset(string reason)
    {
        ClearIntent();
        InvalidateBinding(reason);
    }
    private void InvalidateBinding(string reason)
    {
        Exit(reason);
        _candidate = null;
        RestartDiscovery();
    }
    /// <summary>
    /// Fields are cleared before restoring, so any reset raised during restore finds nothing left
    /// to release. Each restore runs in its own Native.Restore call, so one failure does not skip
    /// the rest.
    /// </summary>
    private void Exit(string reason)
    {
        FreecamRig? mounted = _rig;
        if (mounted is null) return;
        _rig = null;
        AvatarVisibilityUnlocker? avatar = _avatar;
        OverlaySuppressor? overlays = _overlays;
        _avatar = null;
        _overlays = null;
        Native.Restore(() => mounted.Restore(LogRestoreError), LogRestoreError);
        Native.Restore(() => avatar?.Restore(LogRestoreError), LogRestoreError);
        Native.Restore(() => overlays?.Restore(LogRestoreError), LogRestoreError);
        _leftSnap.Reset();
        _rightSnap.Reset();
        _scanAt = 0;
        LoggerInstance.Msg("Freecam released: " + reason + ".");
    }
    private void Fail(Exception error)
    {
        // Errors matching Native.Lost are not logged, but they still reset.
        if (!Native.Lost(error)) LoggerInstance.Error(error.GetBaseException().Message);
        Reset("rig operation failed");
    }
    private void LogRestoreError(string error) => LoggerInstance.Warning("Freecam restore: " + error);
    private void SubscribeReferencesFound()
    {
        // Looked up by name. The handler is added only if the event exists and is a parameterless
        // Action.
        _referencesFound = typeof(BoneLib.Hooking).GetEvent("OnPlayerReferencesFound");
        if (_referencesFound?.EventHandlerType != typeof(Action)) return;
        _referencesCallback = () => _scanAt = 0;
        _referencesFound.AddEventHandler(null, _referencesCallback);
    }
    public override void OnDeinitializeMelon()
    {
        _ready = false;
        // Only clears the instance this mod set.
        if (Instance == this) Instance = null;
        ClearIntent();
        Exit("mod unloaded");
        BoneLib.Hooking.OnLevelLoading -= LevelLoading;
        BoneLib.Hooking.OnLevelLoaded -= LevelLoaded;
        BoneLib.Hooking.OnLevelUnloaded -= LevelUnloaded;
        BoneLib.Hooking.OnSwitchAvatarPrefix -= AvatarChanging;
        BoneLib.Hooking.OnSwitchAvatarPostfix -= AvatarChanged;
        BoneLib.Hooking.OnPlayerResurrected -= PlayerResurrected;
        if (_referencesCallback is not null)
            Native.Restore(() => _referencesFound?.RemoveEventHandler(null, _referencesCallback), LogRestoreError);
        Native.Restore(HarmonyInstance.UnpatchSelf, LogRestoreError);
        Native.Restore(() => _settings!.RemoveMenu(), LogRestoreError);
        _candidate = null;
        _lastRig = null;
        _retiredRig = null;
    }

    internal void RetireIfLocal(RigManager? manager)
    {
        // Destroying the mounted or last-known local rig is handled like a level transition.
        if (Native.Same(_rig?.Binding.Manager ?? _lastRig, manager)) BeginTransition();
    }
    internal bool BlocksStick(ControllerRig? controls)
    {
        // Sticks freeze only while mounted with Freeze on and no pending native failure, and only
        // for the bound rig's controls.
        return !_nativeFailure && _settings?.Freeze == true && _rig is { } mounted && Native.Same(mounted.Binding.Controls, controls);
    }
    internal void UpdateAvatarHead(PlayerAvatarArt? art, bool before)
    {
        if (_avatar is null || _rig is not { } mounted) return;
        try
        {
            // Only the avatar art driven by the bound controls is touched.
            if (!Native.Alive(art) || !Native.Same(art!._openCtrlRig, mounted.Binding.Controls) || !mounted.Binding.Current()) return;
            if (before) _avatar.BeforeHeadUpdate(); else _avatar.AfterHeadUpdate();
        }
        catch (Exception error) { Fail(error); }
    }
    private void PostStockEyeTracking(FreecamRig rig)
    {
        // Callbacks from a rig that has since been replaced, or arriving after a failure, do
        // nothing.
        if (_nativeFailure || _rig != rig) return;
        try
        {
            if (rig.Owned && HeadPose.TryRead(out HeadPose pose)) rig.ApplyPose(pose);
            else _nativeFailure = true;
        }
        catch (Exception error)
        {
            _nativeFailure = true;
            if (!Native.Lost(error)) LoggerInstance.Warning("Headset tracking: " + error.GetBaseException().Message);
        }
    }
}
