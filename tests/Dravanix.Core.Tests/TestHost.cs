using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Dravanix.Core;
using EFT.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The plug-in, its patches and the engine stand-in are process-wide, as in the game: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravanix.Core.Tests
{
    /// <summary>Starts the plug-in once, the way the loader does, and steps engine frames.</summary>
    internal static class TestHost
    {
        private static DravanixPlugin _plugin;

        public static DravanixPlugin Plugin => _plugin ??= new GameObject("BepInEx_Manager").AddComponent<DravanixPlugin>();

        public static DravanixConfig Settings => Plugin.Settings;

        public static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                EngineStub.RunFrame();
            }
        }

        public static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");

        /// <summary>A click as the event system delivers it: to every pointer-click handler on the object.</summary>
        public static void Click(Component target)
        {
            foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
            {
                handler.OnPointerClick(new PointerEventData(null));
            }
        }
    }

    /// <summary>Setting changes, each raising SettingChanged; the old values are put back on Dispose.</summary>
    public class SettingChanges : IDisposable
    {
        private readonly List<Action> _undo = new();

        public void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        public virtual void Dispose()
        {
            _undo.Reverse();
            _undo.ForEach(undo => undo());
            _undo.Clear();
        }
    }

    /// <summary>Objects built as the game's prefabs hold them.</summary>
    internal static class Parts
    {
        /// <summary>A child object with the component (and a label); an inactive one wakes when shown.</summary>
        public static T Child<T>(Transform parent, string name, string label = null, bool active = true, float x = 0f) where T : Component
        {
            GameObject part = new(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = new Vector3(x, 0f, 0f);
            part.SetActive(active);
            if (label != null)
            {
                Label(part.transform, label);
            }

            return part.GetComponent<T>() ?? part.AddComponent<T>();
        }

        /// <summary>A child with a RectTransform at that anchored position and size, and the component.</summary>
        public static T Rect<T>(Transform parent, string name, float x, float y, float width, float height) where T : Component
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return rect as T ?? rect.gameObject.AddComponent<T>();
        }

        public static TMP_Text Label(Transform parent, string text)
        {
            TMP_Text label = Rect<TextMeshProUGUI>(parent, "Label", 0f, 0f, 100f, 30f);
            label.text = text;
            return label;
        }

        /// <summary>A navigation button: a "View" image with its sprite and a label.</summary>
        public static DefaultUIButton NavButton(Transform parent, string name, string label, float x, float y)
        {
            DefaultUIButton button = Rect<DefaultUIButton>(parent, name, x, y, 200f, 50f);
            Rect<Image>(button.transform, "View", 0f, 0f, 200f, 50f).sprite = new Sprite { name = name + "View" };
            Label(button.transform, label);
            return button;
        }
    }
}
