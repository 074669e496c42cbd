// Stand-in for MelonLoader: the mod base class, its logger and attributes, and the loading of a mod
// as MelonLoader does it.
using System.Reflection;
using HarmonyLib;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        => (SystemType, Name) = (type, name);
    public Type SystemType { get; }
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer = null, string name = null) { }
}

/// <summary>MelonLoader's HarmonyX has UnpatchSelf; Lib.Harmony's UnpatchAll(Id) does the same.</summary>
public class HarmonyInstance : Harmony
{
    public HarmonyInstance(string id) : base(id) { }
    public void UnpatchSelf() => UnpatchAll(Id);
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string _name;
        public Instance(string name) => _name = name;
        public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
    }
}

public abstract class MelonMod
{
    public static readonly List<MelonMod> RegisteredMelons = new();
    public HarmonyInstance HarmonyInstance { get; private set; }
    public MelonLogger.Instance LoggerInstance { get; private set; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnDeinitializeMelon() { }

    /// <summary>Finds MelonInfo in the assembly, creates that type, gives it its Harmony and logger and initializes it.</summary>
    public static MelonMod Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("No MelonInfo in " + assembly.GetName().Name);
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.HarmonyInstance = new HarmonyInstance(assembly.GetName().Name);
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        RegisteredMelons.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }

    public void Unload()
    {
        RegisteredMelons.Remove(this);
        OnDeinitializeMelon();
    }
}
