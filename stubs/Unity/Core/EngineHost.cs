// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own control surface (not part of Unity's API): the host and the tests step
    /// frames, press keys, set the axis, register scene builders, make prefab assets and reset the world.
    /// </summary>
    public static class EngineHost
    {
        public static bool QuitRequested => Application.quitRequested;

        public static int FrameCount => World.frameCount;

        /// <summary>Destroys every object, resets time, input, physics and the cached PlayerPrefs.</summary>
        public static void Reset()
        {
            World.Clear();
            World.sceneBuilders.Clear();
            Time.Reset();
            Input.Reset();
            PhysicsWorld.Reset();
            PlayerPrefs.ResetCache();
            Application.quitRequested = false;
        }

        public static void RegisterScene(int buildIndex, Action builder)
        {
            World.sceneBuilders[buildIndex] = builder;
        }

        /// <summary>Loads a scene at once (the first scene at start-up).</summary>
        public static void LoadScene(int buildIndex)
        {
            World.LoadSceneNow(buildIndex);
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !Application.quitRequested; i++)
            {
                World.Frame();
            }
        }

        /// <summary>Runs frames of 1/60 s until the given game time has passed.</summary>
        public static void Advance(float seconds)
        {
            Step(Mathf.Max(1, Mathf.RoundToInt(seconds * 60f)));
        }

        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
        }

        public static void SetAxis(float value)
        {
            Input.vertical = Mathf.Clamp(value, -1f, 1f);
        }

        /// <summary>
        /// Clicks the Button or Toggle on the object as a pointer would: only when it is
        /// interactable, active and not under a CanvasGroup that blocks it. Returns whether it did.
        /// </summary>
        public static bool Click(GameObject target)
        {
            foreach (CanvasGroup group in target.GetComponentsInParentInternal<CanvasGroup>())
            {
                if (!group.interactable || !group.blocksRaycasts)
                {
                    return false;
                }
            }
            UnityEngine.UI.Button button = target.GetComponent<UnityEngine.UI.Button>();
            if (button != null)
            {
                return button.Press();
            }
            UnityEngine.UI.Toggle toggle = target.GetComponent<UnityEngine.UI.Toggle>();
            return toggle != null && toggle.Press();
        }

        /// <summary>Pointer pressed on the object: its (or its nearest parent's) enabled IPointerDownHandlers; false if none.</summary>
        public static bool PointerDown(GameObject target)
        {
            return PointerEvents.Send<IPointerDownHandler>(target, (h, e) => h.OnPointerDown(e));
        }

        public static bool PointerUp(GameObject target)
        {
            return PointerEvents.Send<IPointerUpHandler>(target, (h, e) => h.OnPointerUp(e));
        }

        public static bool PointerExit(GameObject target)
        {
            return PointerEvents.Send<IPointerExitHandler>(target, (h, e) => h.OnPointerExit(e));
        }

        /// <summary>A prefab asset: it and its children take no part in the world until instantiated.</summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.isAssetRoot = true;
            return prefab;
        }

        /// <summary>Every object of the loaded scenes in hierarchy order, active or not.</summary>
        public static IEnumerable<GameObject> SceneObjects()
        {
            return World.SceneObjects().ToList();
        }

        /// <summary>A RectTransform-based object for UI, as Unity's UI objects are.</summary>
        public static GameObject CreateUIObject(string name)
        {
            return new GameObject(name, typeof(RectTransform));
        }
    }
}
