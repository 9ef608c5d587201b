using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace PraxismanagerV2.Tests;

/// <summary>
/// The Linux test host has no WPF. Some code the data tests reach names WPF types that never run
/// here: the assembly's [AssemblyAssociatedContentFile] attribute and the [NotMapped] Brush display
/// properties of PatientNoteEntity (EF Core reads both while building its model), the App class
/// (derived from Application), and the window and the snackbar icon's base that the documentation
/// editor's save names. This hands the runtime empty stand-ins for exactly these types.
/// </summary>
internal static class WpfTypeStandIns
{
    private static readonly Dictionary<string, string[]> Types = new()
    {
        ["PresentationCore"] = new[] { "System.Windows.Media.Brush", "System.Windows.Resources.AssemblyAssociatedContentFileAttribute", "System.Windows.Visibility" },
        ["PresentationFramework"] = new[] { "System.Windows.Application", "System.Windows.FrameworkElement", "System.Windows.Window" },
    };

    [ModuleInitializer]
    internal static void Register() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
    {
        var name = new AssemblyName(e.Name);
        if (!OperatingSystem.IsLinux() || !Types.TryGetValue(name.Name!, out var types)) return null;
        var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name.Name!) { Version = name.Version }, AssemblyBuilderAccess.Run);
        var module = asm.DefineDynamicModule(name.Name!);
        foreach (var t in types)
        {
            // Value types the program's classes hold as fields are enums, whose layout is all
            // the runtime needs here.
            if (t == "System.Windows.Visibility")
            {
                module.DefineEnum(t, TypeAttributes.Public, typeof(int)).CreateType();
                continue;
            }
            bool attribute = t.EndsWith("Attribute");
            var type = module.DefineType(t, TypeAttributes.Public | TypeAttributes.Class | (attribute ? 0 : TypeAttributes.Abstract), attribute ? typeof(Attribute) : null);
            if (attribute)
            {
                var il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) }).GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!);
                il.Emit(OpCodes.Ret);
            }
            // The documentation editor's save closes the window it is handed (none in the test).
            if (t == "System.Windows.Window")
                type.DefineMethod("Close", MethodAttributes.Public, typeof(void), Type.EmptyTypes).GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
        }
        return asm;
    };
}
