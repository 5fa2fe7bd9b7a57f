// Stand-in for the game's own classes that the plug-in touches (bodies, limbs, faces, camera, pause menu).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class Body : MonoBehaviour { }

public class Limb : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class TailScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

[Serializable]
public class Eye
{
    public Sprite front;
    public Sprite back;
}

public class FacialExpression : MonoBehaviour
{
    public Sprite defaultHead;
    public Sprite defaultHeadMouth;
    public Sprite defaultHeadMouthHalf;
    public Sprite eyesGone;
    public Sprite eyesGoneHealed;
    public Sprite[] disfiguredHead = new Sprite[0];
    public Sprite[] disfiguredHeadHeal = new Sprite[0];
    public List<Eye> eyeList = new List<Eye>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class PlayerCamera : MonoBehaviour
{
    public enum UISoundType { UIConfirm, UIBack, UIHover }

    public static PlayerCamera main;
    public Body body;

    /// <summary>How often each handler has run, so a freeze can be seen.</summary>
    public int handleInputCalls;
    public int handleAttacksCalls;
    public int handleMouseOverCalls;
    public int handleDraggingCalls;
    public UISoundType? lastUISound;

    private void Awake() => main = this;

    private void Update()
    {
        HandleInput();
        HandleAttacks();
        HandleMouseOver();
        HandleDragging();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleInput() => handleInputCalls++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleAttacks() => handleAttacksCalls++;

    /// <summary>Asks which UI the mouse is over, as the game's mouse-over does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleMouseOver()
    {
        handleMouseOverCalls++;
        UIUtil.GetEventSystemRaycastResults();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDragging() => handleDraggingCalls++;

    public void PlayUISound(UISoundType type, float volume) => lastUISound = type;
}

public class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public static bool paused;

    public bool isPaused;
    public GameObject pauseContainer;
    public List<RectTransform> buttons = new List<RectTransform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        main = this;
        paused = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        pauseContainer.SetActive(isPaused);
    }

    /// <summary>Opens or closes the menu; time stops while it is open.</summary>
    public void SetPaused(bool value)
    {
        paused = isPaused = value;
        pauseContainer.SetActive(value);
        Time.timeScale = value ? 0f : 1f;
    }

    private void Update()
    {
        if (!isPaused)
            return;
        foreach (RectTransform button in buttons)
        {
            if (button != null)
                button.localScale = Vector3.one;
        }
    }
}

public class UITooltip : MonoBehaviour
{
    public bool skipLocale;
    public string tipName;
    public string tipDesc;
}

public static class UIUtil
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<RaycastResult> GetEventSystemRaycastResults()
    {
        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(results);
        return results;
    }
}
