// Stand-in for the game's own classes (its assembly can't be had here): singletons, managers and the
// player's controllers, with the fields the plug-in reads by name. The controllers do what the plug-in
// expects of them: SetEmoteAnim starts the emote's animation state, SetFocus starts the focus at
// _currentFocusMainIndex, InputManager reads the mouse, and the local player's click stops its emote or
// ends its focus. Methods that Harmony patches are not inlined. Only the members the project and the
// stand-in game call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;
    public static T I => _instance != null ? _instance : _instance = FindAnyObjectByType<T>();
}

public class NetworkSingleton<T> : MonoSingleton<T> where T : MonoBehaviour { }

public class ScriptableSingleton<T> : ScriptableObject where T : ScriptableObject
{
    private static T _instance;
    public static T I => _instance ??= CreateInstance<T>();
}

public enum AnimationState { Idle, Emote, Cough, Greeting, UseItem }
public enum LockState { None, Drawing, Shop, TileCollection, Mail, Settings }
public enum MovementState { HeadOut, TubeOut, InMachine, Swim }
public enum GroundState { Grounded, Air }
public enum FishingState { Idle, Casting }
public enum FocusType { Reading, Sketching, Knitting }

public sealed class GameSettings : ScriptableObject
{
    public List<int> EmoteAnimStates = new List<int>();
    public List<FocusType> FocusTypesForNames = new List<FocusType>();
    public List<bool> FocusIsSummerDLC = new List<bool>();
    internal List<int> _animationStates = new List<int>();
    internal List<int> _animationStatesWater = new List<int>();
}

public sealed class SettingsController : MonoSingleton<SettingsController> { public List<string> FocusNamesStrings = new List<string>(); }
public sealed class DataManager : MonoSingleton<DataManager> { public bool IsHaveSummerDLC; }
public sealed class DrawingManager : MonoSingleton<DrawingManager> { public bool IsActive; }
public sealed class FishingManager : MonoSingleton<FishingManager> { public FishingState FishingState; }
public sealed class BasketBallManager : NetworkSingleton<BasketBallManager> { public bool IsInBasketBallCourtColorful; }
public sealed class MainSceneManager : MonoSingleton<MainSceneManager> { public Transform MusicHillTransform; }
public sealed class MultiplayerManager : MonoSingleton<MultiplayerManager> { public string LobbyCode; }

public sealed class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    public PlayerMovementController MainMovementController;
    public PlayerAnimationController MainAnimationController;
}

public sealed class TaskManager : MonoSingleton<TaskManager>
{
    public LockState LockState;
    public Action CloseUIAction;

    /// <summary>True while a text field is selected.</summary>
    public bool IsWriting
    {
        get => EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null;
        set => EventSystem.current.SetSelectedGameObject(value ? gameObject : null);
    }
}

public sealed class InputManager : MonoSingleton<InputManager>
{
    public bool IsMouseButton0Down { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => IsMouseButton0Down = Input.GetMouseButtonDown(0);

    public void CloseOnWriting() => MonoSingleton<TaskManager>.I.CloseUIAction?.Invoke();
}

public sealed class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
    public List<string> PlayerSteamIDs = new List<string>();
    public List<PlayerController> PlayerControllers = new List<PlayerController>();
}

public sealed class PlayerController : MonoBehaviour { public TMP_Text PlayerNameText; }

public sealed class PlayerMovementController : MonoBehaviour
{
    public bool IsAnimation, IsStair, IsLake, IsInWater;
    public AnimationState PlayerAnimationState;
    public Coroutine GetUpRoutine;
    public float AnimationTimer;
    public MovementState MovementState;
    public GroundState GroundState;

    // The game's reading of a click: it stops the local player's emote, or ends their focus.
    private void Update()
    {
        TextChannelManager main = NetworkSingleton<TextChannelManager>.I;
        if (main.MainMovementController != this || !MonoSingleton<InputManager>.I.IsMouseButton0Down) return;
        PlayerFocusController focus = GetComponent<PlayerFocusController>();
        if (PlayerAnimationState == AnimationState.Emote)
        {
            Console.WriteLine("[Game] The click stops the player's emote.");
            main.MainAnimationController.StopEmote();
        }
        else if (focus.IsFocus)
        {
            Console.WriteLine("[Game] The click ends the player's focus.");
            focus.IsFocus = false;
            GetComponent<PlayerAnimationController>()._animator.SetInteger("AnimState", 0);
        }
    }
}

public sealed class PlayerAnimationController : MonoBehaviour
{
    internal Animator _animator;
    internal NetworkAnimator _networkAnimator;
    internal EmoteController _emoteController;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
        _emoteController = GetComponent<EmoteController>();
    }

    public void StopEmote()
    {
        PlayerMovementController movement = GetComponent<PlayerMovementController>();
        movement.IsAnimation = false;
        movement.PlayerAnimationState = AnimationState.Idle;
        _animator.SetInteger("AnimState", 0);
    }
}

public sealed class EmoteController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetEmoteAnim(int emoteIndex)
    {
        PlayerMovementController movement = GetComponent<PlayerMovementController>();
        GetComponent<PlayerAnimationController>()._animator.SetInteger("AnimState", ScriptableSingleton<GameSettings>.I.EmoteAnimStates[emoteIndex]);
        movement.IsAnimation = true;
        movement.PlayerAnimationState = AnimationState.Emote;
    }
}

public sealed class FocusAreaSettings : ScriptableObject { public List<int> AnimationStates = new List<int>(); }
public sealed class FocusAreaController : MonoBehaviour { public FocusAreaSettings FocusAreaSettings; }

public sealed class PlayerFocusController : MonoBehaviour
{
    public bool IsFocus, IsSelectorOpened;
    public List<FocusAreaController> FocusAreaControllers = new List<FocusAreaController>();
    public FocusAreaController CurrentFocusAreaController { get; private set; }
    internal bool _isFocusChange, _focusable = true;
    internal List<FocusType> _simpledFocusTypes = new List<FocusType>();
    internal int _currentFocusMainIndex;
    internal FocusAreaController _activeFocusAreaController;

    private bool IsFocusable() => _focusable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetFocus()
    {
        GameSettings settings = ScriptableSingleton<GameSettings>.I;
        List<int> states = GetComponent<PlayerMovementController>().IsInWater ? settings._animationStatesWater : settings._animationStates;
        IsFocus = true;
        _isFocusChange = false;
        GetComponent<PlayerAnimationController>()._animator.SetInteger("AnimState", states[_currentFocusMainIndex]);
    }
}
