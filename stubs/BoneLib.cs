// Stand-in for the BoneLib helper library. This is not BoneLib's code: it holds only the members this
// project calls (player references, level hooks, platform check, BoneMenu pages and elements,
// notifications), written from the callers. The host sets the player references and raises the hooks.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    // Set by the host when it builds the player's rig.
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static UIRig UIRig { get; set; }
    }

    public struct LevelInfo
    {
        public string title;
        public LevelInfo(string title) { this.title = title; }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        // Host side: the game raises these when a level finishes loading / goes away.
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
        // Host side: drops every subscriber, so a fresh host starts without the last run's mod.
        public static void Reset() { OnLevelLoaded = null; OnLevelUnloaded = null; }
    }

    public static class HelperMethods
    {
        public static bool IsAndroid() => OperatingSystem.IsAndroid();
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        // Settable so a host can start from an empty menu.
        public static Page Root { get; set; } = new Page("Root");

        public string Name { get; }
        public List<Element> Elements { get; } = new List<Element>();
        public Page(string name) { Name = name; }

        // With createLink the new page is reached through a PageLinkElement on this page.
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name);
            if (createLink) Elements.Add(new PageLinkElement(name, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
        public IntElement CreateInt(string name, Color color, int startingValue, int increment, int minValue, int maxValue, Action<int> callback) => Add(new IntElement(name, startingValue, minValue, maxValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback) => Add(new FloatElement(name, startingValue, minValue, maxValue, callback));
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) => Add(new BoolElement(name, startingValue, callback));
        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback) => Add(new EnumElement(name, startingValue, callback));

        public void RemoveAll() => Elements.Clear();

        private T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    }

    public abstract class Element
    {
        public string ElementName { get; }
        protected Element(string name) { ElementName = name; }
    }

    public class PageLinkElement : Element
    {
        public Page LinkedPage { get; }
        public PageLinkElement(string name, Page page) : base(name) { LinkedPage = page; }
    }

    public class FunctionElement : Element
    {
        public Action Callback { get; }
        public FunctionElement(string name, Action callback) : base(name) { Callback = callback; }
        // The user presses the button.
        public void Press() => Callback?.Invoke();
    }

    // Value elements: assigning Value only changes what the widget shows; SetValue is the user's input and runs the callback.
    public class ValueElement<T> : Element
    {
        public T Value { get; set; }
        public Action<T> Callback { get; }
        public ValueElement(string name, T value, Action<T> callback) : base(name) { Value = value; Callback = callback; }
        public void SetValue(T value) { Value = Keep(value); Callback?.Invoke(Value); }
        // What the widget lets the user pick: a slider stays within its bounds, other widgets take any value.
        protected virtual T Keep(T value) => value;
    }

    public class IntElement : ValueElement<int>
    {
        private readonly int _min, _max;
        public IntElement(string name, int value, int min, int max, Action<int> callback) : base(name, value, callback) { _min = min; _max = max; }
        protected override int Keep(int value) => Math.Clamp(value, _min, _max);
    }

    public class FloatElement : ValueElement<float>
    {
        private readonly float _min, _max;
        public FloatElement(string name, float value, float min, float max, Action<float> callback) : base(name, value, callback) { _min = min; _max = max; }
        protected override float Keep(float value) => Math.Clamp(value, _min, _max);
    }

    public class BoolElement : ValueElement<bool> { public BoolElement(string name, bool value, Action<bool> callback) : base(name, value, callback) { } }
    public class EnumElement : ValueElement<Enum> { public EnumElement(string name, Enum value, Action<Enum> callback) : base(name, value, callback) { } }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public float PopupLength = 2f;
        public bool ShowTitleOnPopup = true;
    }

    public static class Notifier
    {
        // The toast as one console line, e.g. "[Toast] Wave 1: 3 beasts incoming!".
        public static void Send(Notification notification) => Console.WriteLine($"[Toast] {notification.Title}: {notification.Message}");
    }
}
