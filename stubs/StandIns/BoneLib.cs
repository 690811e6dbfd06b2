/*
 * Stand-in for BoneLib: level hooks that the host raises, the player rig as plain GameObjects that
 * the host moves (hands carry a rigidbody collider), the BoneMenu page tree with its elements and
 * dialogs, and notifications printed to the console. Only what the mod calls, plus what a host needs
 * to press entries and answer dialogs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BoneLib.Notifications;
using UnityEngine;

namespace BoneLib
{
    public sealed class LevelInfo
    {
        public string barcode;
        public string title;

        public LevelInfo(string barcode, string title)
        {
            this.barcode = barcode;
            this.title = title;
        }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo>? OnLevelLoaded;
        public static event Action? OnLevelUnloaded;

        /// <summary>The game finished loading a level: its crate becomes known and the event fires.</summary>
        public static void LoadLevel(string barcode, string title)
        {
            Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance.AddCrate(new Il2CppSLZ.Marrow.Warehouse.Crate(barcode, title));
            OnLevelLoaded?.Invoke(new LevelInfo(barcode, title));
        }

        public static void UnloadLevel() => OnLevelUnloaded?.Invoke();

        public static void ClearHandlers()
        {
            OnLevelLoaded = null;
            OnLevelUnloaded = null;
        }
    }

    public static class Player
    {
        public static GameObject? RigManager { get; private set; }
        public static Transform? Head { get; private set; }
        public static Transform? Chest { get; private set; }
        public static GameObject? LeftHand { get; private set; }
        public static GameObject? RightHand { get; private set; }

        /// <summary>Builds the rig at the origin: head at 1.7 m, chest at 1.3 m, hands low at the sides.</summary>
        public static void SpawnRig()
        {
            RigManager = new GameObject("RigManager");
            Head = Part("Head", new Vector3(0f, 1.7f, 0f)).transform;
            Chest = Part("Chest", new Vector3(0f, 1.3f, 0f)).transform;
            LeftHand = Part("LeftHand", new Vector3(-0.4f, 0.8f, 0f));
            RightHand = Part("RightHand", new Vector3(0.4f, 0.8f, 0f));
            foreach (var hand in new[] { LeftHand, RightHand })
            {
                hand.AddComponent<Rigidbody>();
                hand.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            }
        }

        private static GameObject Part(string name, Vector3 position)
        {
            var part = new GameObject(name);
            part.transform.SetParent(RigManager!.transform, false);
            part.transform.position = position;
            return part;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public sealed class Notification
    {
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public NotificationType Type { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
    }

    public static class Notifier
    {
        /// <summary>Every notification sent, oldest first.</summary>
        public static List<Notification> Sent { get; } = new();

        /// <summary>
        /// Only records and prints the notification, whereas BoneLib shows it as a popup in the
        /// game.
        /// </summary>
        public static void Send(Notification notification)
        {
            Sent.Add(notification);
            Console.WriteLine($"[Notification:{notification.Type}] {notification.Title}: {notification.Message} ({notification.PopupLength.ToString(CultureInfo.InvariantCulture)}s)");
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        /// <summary>
        /// The color argument is ignored here, while BoneLib's elements keep their color for
        /// display.
        /// </summary>
        protected Element(string name, Color color) => ElementName = name;

        public string ElementName { get; set; }
        public abstract string Describe();
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action? _callback;
        public FunctionElement(string name, Color color, Action? callback) : base(name, color) => _callback = callback;
        public void Press() => _callback?.Invoke();
        public override string Describe() => "function";
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) => (Value, _callback) = (value, callback);
        public bool Value { get; set; }

        public void Set(bool value)
        {
            Value = value;
            _callback(value);
        }

        public override string Describe() => $"bool = {Value}";
    }

    public sealed class StringElement : Element
    {
        private readonly Action<string> _callback;
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color) => (Value, _callback) = (value, callback);
        public string Value { get; set; }

        public void Set(string value)
        {
            Value = value;
            _callback(value);
        }

        public override string Describe() => $"string = \"{Value}\"";
    }

    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) => (Value, _callback) = (value, callback);
        public Enum Value { get; private set; }

        /// <summary>Takes a member name of the element's enum, in any case.</summary>
        public void Set(string memberName)
        {
            Value = (Enum)Enum.Parse(Value.GetType(), memberName, true);
            _callback(Value);
        }

        public override string Describe() => $"enum = {Value} ({string.Join("|", Enum.GetNames(Value.GetType()))})";
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            (Value, Increment, Min, Max, _callback) = (value, increment, min, max, callback);
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float Min { get; }
        public float Max { get; }

        /// <summary>The slider cannot leave its range.</summary>
        public void Set(float value)
        {
            Value = Math.Clamp(value, Min, Max);
            _callback(Value);
        }

        public override string Describe() => $"float = {Value.ToString(CultureInfo.InvariantCulture)} ({Min.ToString(CultureInfo.InvariantCulture)}..{Max.ToString(CultureInfo.InvariantCulture)} by {Increment.ToString(CultureInfo.InvariantCulture)})";
    }

    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color) => LinkedPage = page;
        public Page LinkedPage { get; }
        public override string Describe() => "page";
    }

    public sealed class Page
    {
        private Page(string name, Color color) => (Name, Color) = (name, color);

        public static Page Root { get; private set; } = new("BoneMenu", Color.white);
        public string Name { get; }
        public Color Color { get; }
        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            if (createLink)
                Elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action? callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public StringElement CreateString(string name, Color color, string value, Action<string> callback) => Add(new StringElement(name, color, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));

        public void RemoveAll() => Elements.Clear();

        /// <summary>Starts the menu anew, as a fresh start of the game does.</summary>
        public static void ResetRoot() => Root = new Page("BoneMenu", Color.white);

        /// <summary>Finds an element by page and entry names, or their numbers from 1, joined by '&gt;'.</summary>
        public Element? Find(string path)
        {
            Page? page = this;
            Element? found = null;
            foreach (var segment in path.Split('>').Select(s => s.Trim()))
            {
                if (page == null)
                    return null;
                found = page.Elements.FirstOrDefault(e => e.ElementName == segment)
                    ?? (int.TryParse(segment, out var number) && number >= 1 && number <= page.Elements.Count ? page.Elements[number - 1] : null);
                page = (found as PageLinkElement)?.LinkedPage;
            }
            return found;
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    /// <summary>A dialog shown over the menu; the user confirms or cancels it.</summary>
    public sealed class Dialog
    {
        public static Texture2D? WarningIcon { get; } = new(32, 32, TextureFormat.RGBA32, false) { name = "WarningIcon" };

        internal Dialog(string title, string message, Action? confirm, Action? cancel) => (Title, Message, Confirm, Cancel) = (title, message, confirm, cancel);

        public string Title { get; }
        public string Message { get; }
        internal Action? Confirm { get; }
        internal Action? Cancel { get; }
    }

    public static class Menu
    {
        public static Dialog? OpenDialog { get; private set; }

        /// <summary>
        /// Only prints the page name, whereas BoneLib switches the menu to that page.
        /// </summary>
        public static void OpenPage(Page? page) => Console.WriteLine($"[BoneMenu] Opened page: {page?.Name}");

        /// <summary>
        /// The icon is ignored and the dialog is only stored and printed, whereas BoneLib shows it
        /// in the menu.
        /// </summary>
        public static void DisplayDialog(string title, string message, Texture2D? icon = null, Action? confirmAction = null, Action? denyAction = null)
        {
            OpenDialog = new Dialog(title, message, confirmAction, denyAction);
            Console.WriteLine($"[Dialog] {title}: {message}");
        }

        /// <summary>Closes the open dialog and runs its confirm or cancel action; false when none is open.</summary>
        public static bool AnswerDialog(bool confirm)
        {
            var dialog = OpenDialog;
            if (dialog == null)
                return false;
            OpenDialog = null;
            (confirm ? dialog.Confirm : dialog.Cancel)?.Invoke();
            return true;
        }
    }
}
