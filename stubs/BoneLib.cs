// Stand-in for BoneLib: the local player's rig, the game's hooks and BoneMenu.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo { }

    public static class Player
    {
        public static RigManager RigManager { get; internal set; }
        public static OpenControllerRig ControllerRig { get; internal set; }
    }

    /// <summary>The game stand-in raises these, so they are plain delegates.</summary>
    public static class Hooking
    {
        public static Action<LevelInfo> OnLevelLoading;
        public static Action<LevelInfo> OnLevelLoaded;
        public static Action OnLevelUnloaded;
        public static Action<Avatar> OnSwitchAvatarPrefix;
        public static Action<Avatar> OnSwitchAvatarPostfix;
        public static Action<RigManager> OnPlayerResurrected;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        /// <summary>
        /// The color argument is dropped and no color is kept, while BoneLib's elements keep the
        /// color they are given.
        /// </summary>
        protected Element(string name, Color color) => ElementName = name;
        public string ElementName { get; }
        public virtual void OnSelectElement() { }
        public virtual void OnSelectLeft() { }
        public virtual void OnSelectRight() { }
    }

    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, default) => LinkedPage = page;
        public Page LinkedPage { get; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;
        public override void OnSelectElement() => _callback?.Invoke();
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) => (Value, _callback) = (value, callback);
        public bool Value { get; private set; }
        public override void OnSelectElement() => _callback?.Invoke(Value = !Value);
    }

    public sealed class FloatElement : Element
    {
        private readonly float _increment, _min, _max;
        private readonly Action<float> _callback;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
            => (Value, _increment, _min, _max, _callback) = (value, increment, min, max, callback);
        public float Value { get; private set; }
        public override void OnSelectLeft() => Step(-_increment);
        public override void OnSelectRight() => Step(_increment);
        private void Step(float by) => _callback?.Invoke(Value = Math.Clamp(Value + by, _min, _max));
    }

    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) => (Value, _callback) = (value, callback);
        public Enum Value { get; private set; }
        public override void OnSelectLeft() => Step(-1);
        public override void OnSelectRight() => Step(1);

        private void Step(int by)
        {
            var values = Enum.GetValues(Value.GetType());
            var index = (Array.IndexOf(values, Value) + by + values.Length) % values.Length;
            _callback?.Invoke(Value = (Enum)values.GetValue(index));
        }
    }

    public sealed class Page
    {
        /// <summary>Null until the game's menu exists.</summary>
        public static Page Root { get; internal set; }
        public Page(string name, Color color) => Name = name;
        public string Name { get; }
        public Page Parent { get; private set; }
        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color) { Parent = this };
            if (createLink) Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) => Add(new BoolElement(name, color, startingValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public void Remove(Element element) => Elements.Remove(element);

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public static class Menu
    {
        /// <summary>Takes the page and its link off its parent.</summary>
        public static void DestroyPage(Page page)
        {
            foreach (var link in page.Parent?.Elements.OfType<PageLinkElement>().Where(each => each.LinkedPage == page).ToArray() ?? [])
                page.Parent.Remove(link);
            page.Elements.Clear();
        }
    }
}
