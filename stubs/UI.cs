/*
 * Stand-in of the game's API and its engine (UnityEngine, Verse UI), not the game: nothing is
 * rendered. Each label, control and tooltip drawn is recorded in Widgets.Drawn, a control takes the
 * value the host put in Listing_Standard.Input for its label, and windows are kept on the stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public class Texture2D { }
    public enum TextAnchor { UpperLeft, MiddleLeft }

    public static class GUI
    {
        public static Color color = Color.white;
        /// <summary>
        /// Draws nothing, unlike Unity, which draws the texture into the rect. The same holds for
        /// DrawBox and the scroll view calls in Widgets, which neither draw nor clip.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Used }

    public class Event
    {
        /// <summary>
        /// Event.current starts as a repaint event and changes only when code sets it, whereas
        /// Unity replaces it with each input event the engine processes.
        /// </summary>
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        public void Use() { type = EventType.Used; }
    }
}

namespace Verse
{
    public enum GameFont { Tiny, Small }

    public static class Text
    {
        public static GameFont Font;
        public static TextAnchor Anchor;
    }

    public static class UI
    {
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;
    }

    public static class BaseContent
    {
        public static readonly Texture2D WhiteTex = new Texture2D();
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => rect.Contains(Event.current.mousePosition);
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string text) => Widgets.Drawn.Add("tip: " + text);
    }

    public static class Widgets
    {
        /// <summary>What was drawn since the host last cleared it, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static void Label(Rect rect, string label) => Drawn.Add(label);
        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) { }
        public static void EndScrollView() { }
    }

    public class Listing_Standard
    {
        /// <summary>The user's input: a control whose label starts with a key takes its value once.</summary>
        public static readonly Dictionary<string, object> Input = new Dictionary<string, object>();

        /// <summary>
        /// Begin, End, Gap and GapLine do no layout, so controls get no position or height. The
        /// game's listing places each control below the last one.
        /// </summary>
        public void Begin(Rect rect) { }
        public void End() { }
        public void Gap(float gapHeight = 12f) { }
        public void GapLine(float gapHeight = 12f) { }
        public void Label(string label) => Widgets.Drawn.Add(label);

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (TakeInput(label, out object value)) checkOn = Convert.ToBoolean(value);
            Widgets.Drawn.Add($"{label}: [{(checkOn ? "X" : " ")}]");
        }

        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f, string tooltip = null)
        {
            Widgets.Drawn.Add(label);
            return TakeInput(label, out object value) ? Mathf.Clamp(Convert.ToSingle(value), min, max) : val;
        }

        public bool ButtonText(string label)
        {
            Widgets.Drawn.Add($"[{label}]");
            return TakeInput(label, out _);
        }

        private static bool TakeInput(string label, out object value)
        {
            string key = Input.Keys.FirstOrDefault(k => label.StartsWith(k, StringComparison.OrdinalIgnoreCase));
            value = key == null ? null : Input[key];
            return key != null && Input.Remove(key);
        }
    }

    public abstract class Window
    {
        public void Close() => Find.WindowStack.Windows.Remove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
    }

    public class DiaNode
    {
        public string text;
        public readonly List<DiaOption> options = new List<DiaOption>();
        public DiaNode(string text) { this.text = text; }
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public DiaNode link;
        public DiaOption(string text) { this.text = text; }
    }

    public class Dialog_NodeTree : Window
    {
        public readonly string title;
        public DiaNode curNode;

        public Dialog_NodeTree(DiaNode nodeRoot, bool delayInteractivity = false, bool radioMode = false, string title = null)
        {
            curNode = nodeRoot;
            this.title = title;
        }

        /// <summary>A click on an option: its action runs, then the tree closes or moves to the linked node.</summary>
        public void Choose(DiaOption option)
        {
            option.action?.Invoke();
            if (option.resolveTree) Close();
            else if (option.link != null) curNode = option.link;
        }
    }
}
