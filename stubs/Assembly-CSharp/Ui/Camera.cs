// Stand-in for the game's assembly (Assembly-CSharp): the game camera and its helpers. Plain state; nothing renders.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The camera helpers keep only flags and lists. Focus points and continuous shakers are each added
/// once and removed on request. Setting the zoom sets both the override and the current scale, and
/// ForceToPlayerPosition moves the camera to the player's x and y while keeping its own z.
/// </summary>
public class ScreenShakeSettings
{
    public float magnitude;
    public float time;
}

public class ControllerCamera
{
    public bool isTransitioning;
}

public class CameraController : BraveBehaviour
{
    private bool m_manualControl;
    private readonly List<GameObject> m_focusPoints = new List<GameObject>();
    private readonly List<Component> m_continuousShakers = new List<Component>();

    public Vector3 OverridePosition;
    public bool LockToRoom;
    public bool PreventAimLook;
    public float OverrideZoomScale = 1f;
    public float CurrentZoomScale = 1f;
    private bool m_trackingPlayer = true;
    public ControllerCamera controllerCamera = new ControllerCamera();

    public Camera Camera { get { return GetComponent<Camera>(); } }

    public bool ManualControl { get { return m_manualControl; } }

    public void SetManualControl(bool manualControl, bool shouldLerp = true) { m_manualControl = manualControl; }

    public void StartTrackingPlayer() { m_trackingPlayer = true; }

    public void StopTrackingPlayer() { m_trackingPlayer = false; }

    public void SetZoomScaleImmediate(float zoomScale)
    {
        OverrideZoomScale = zoomScale;
        CurrentZoomScale = zoomScale;
    }

    public void ForceToPlayerPosition(PlayerController player)
    {
        if (player != null && transform != null)
        {
            Vector3 p = player.transform.position;
            transform.position = new Vector3(p.x, p.y, transform.position.z);
        }
    }

    public void AddFocusPoint(GameObject point)
    {
        if (point != null && !m_focusPoints.Contains(point)) m_focusPoints.Add(point);
    }

    public void RemoveFocusPoint(GameObject point) { m_focusPoints.Remove(point); }

    /// <summary>
    /// Screen shakes do nothing here, while the game's camera moves.
    /// </summary>
    public void DoScreenShake(ScreenShakeSettings shakesettings, Vector2? shakeOrigin, bool isPlayerGun = false) { }

    public void DoScreenShake(float magnitude, float shakeSpeed, float time, float falloffTime, Vector2? shakeOrigin) { }

    public void DoContinuousScreenShake(ScreenShakeSettings shakesettings, Component source, bool isPlayerGun = false)
    {
        if (source != null && !m_continuousShakers.Contains(source)) m_continuousShakers.Add(source);
    }

    public void StopContinuousScreenShake(Component source) { m_continuousShakers.Remove(source); }

    public void DoGunScreenShake(ScreenShakeSettings shakesettings, Vector2 dir, Vector2? shakeOrigin, PlayerController playerOwner) { }

    private Vector2 GetCoreOffset(Vector2 currentBasePosition, bool isUpdate, bool allowAimOffset) { return Vector2.zero; }
}

public class ArtfulDodgerCameraManipulator : MonoBehaviour
{
    public bool Active;
    public float OverrideZoomScale = 1f;

    private bool m_triggered;

    private void OnDestroy() { }
}

public class GameCursorController : MonoBehaviour
{
    public static OverridableBool CursorOverride = new OverridableBool();

    private bool m_clipped;

    public void ToggleClip(bool clip) { m_clipped = clip; }

    private bool m_cursorShown;

    private void DrawCursor() { m_cursorShown = GameManager.Instance == null || !GameManager.Instance.IsPaused || Cursor.visible; }
}

public static class BraveCameraUtility
{
    public static float ASPECT = 16f / 9f;

    public static Rect GetRect() { return new Rect(0f, 0f, 1f, 1f); }
}

public class BossKillCam : MonoBehaviour
{
    public static bool BossDeathCamRunning;
    public static GatlingGullOutroDoer hackGatlingGullOutroDoer;

    public void ForceCancelSequence() { BossDeathCamRunning = false; }
}

public class SENaturalBloomAndDirtyLens : MonoBehaviour
{
    public float bloomIntensity;
}
