using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace PraxismanagerV2.Tests;

/// <summary>
/// The Linux test host has no WPF. Some code the data tests reach names WPF types that never run
/// here: the assembly's [AssemblyAssociatedContentFile] attribute and the [NotMapped] Brush display
/// properties of PatientNoteEntity (EF Core reads both while building its model), the App class
/// (derived from Application), and the window and the snackbar icon's base that the documentation
/// editor's save names, and the column width the calendar's view model holds. This hands the
/// runtime empty stand-ins for exactly these types.
/// Loading a patient's file runs on the UI thread through Application.Current.Dispatcher, and the
/// document list filters through a collection view: their stand-ins run the callback at once and
/// hand out no view.
/// </summary>
internal static class WpfTypeStandIns
{
    private static readonly Dictionary<string, string[]> Types = new()
    {
        ["PresentationCore"] = new[] { "System.Windows.Media.Brush", "System.Windows.Resources.AssemblyAssociatedContentFileAttribute", "System.Windows.Visibility" },
        ["PresentationFramework"] = new[] { "System.Windows.Application", "System.Windows.Data.CollectionViewSource", "System.Windows.FrameworkElement", "System.Windows.GridLength", "System.Windows.Thickness", "System.Windows.Window" },
        ["WindowsBase"] = new[] { "System.Windows.Threading.Dispatcher", "System.Windows.Threading.DispatcherObject", "System.ComponentModel.ICollectionView" },
    };

    private static readonly Dictionary<string, Assembly> Built = new();

    [ModuleInitializer]
    internal static void Register() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) => Build(new AssemblyName(e.Name));

    private static Assembly? Build(AssemblyName name)
    {
        if (!OperatingSystem.IsLinux() || !Types.TryGetValue(name.Name!, out var types)) return null;
        lock (Built) if (Built.TryGetValue(name.Name!, out var done)) return done;
        // Application derives from DispatcherObject and the view source hands out ICollectionView.
        var windowsBase = name.Name == "PresentationFramework" ? Build(new AssemblyName("WindowsBase") { Version = name.Version }) : null;
        var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name.Name!) { Version = name.Version }, AssemblyBuilderAccess.Run);
        var module = asm.DefineDynamicModule(name.Name!);
        var created = new Dictionary<string, Type>();
        foreach (var t in types)
        {
            if (DefineWithBehaviour(module, t, windowsBase, created) is { } withBehaviour)
            {
                created[t] = withBehaviour;
                continue;
            }
            // Value types the program's classes hold as fields are enums, whose layout is all
            // the runtime needs here.
            if (t == "System.Windows.Visibility")
            {
                module.DefineEnum(t, TypeAttributes.Public, typeof(int)).CreateType();
                continue;
            }
            // The calendar's column width and its cards' margin are struct fields; an empty struct
            // gives each a layout.
            if (t is "System.Windows.GridLength" or "System.Windows.Thickness")
            {
                module.DefineType(t, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, typeof(ValueType)).CreateType();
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
        lock (Built) Built[name.Name!] = asm;
        return asm;
    }

    private static Type? DefineWithBehaviour(ModuleBuilder module, string t, Assembly? windowsBase, Dictionary<string, Type> created)
    {
        const MethodAttributes Public = MethodAttributes.Public | MethodAttributes.HideBySig;
        TypeBuilder type;
        ILGenerator il;
        switch (t)
        {
            case "System.Windows.Threading.Dispatcher":
                type = module.DefineType(t, TypeAttributes.Public | TypeAttributes.Class);
                type.DefineDefaultConstructor(MethodAttributes.Public);
                il = type.DefineMethod("Invoke", Public, null, new[] { typeof(Action) }).GetILGenerator();
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Callvirt, typeof(Action).GetMethod("Invoke")!);
                il.Emit(OpCodes.Ret);
                return type.CreateType();
            case "System.Windows.Threading.DispatcherObject":
                var dispatcher = created["System.Windows.Threading.Dispatcher"];
                type = module.DefineType(t, TypeAttributes.Public | TypeAttributes.Class);
                type.DefineDefaultConstructor(MethodAttributes.Public);
                il = type.DefineMethod("get_Dispatcher", Public | MethodAttributes.SpecialName, dispatcher, Type.EmptyTypes).GetILGenerator();
                il.Emit(OpCodes.Newobj, dispatcher.GetConstructor(Type.EmptyTypes)!);
                il.Emit(OpCodes.Ret);
                return type.CreateType();
            case "System.ComponentModel.ICollectionView":
                type = module.DefineType(t, TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract);
                const MethodAttributes Abstract = Public | MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot;
                type.DefineMethod("set_Filter", Abstract | MethodAttributes.SpecialName, null, new[] { typeof(Predicate<object>) });
                type.DefineMethod("Refresh", Abstract, null, Type.EmptyTypes);
                return type.CreateType();
            case "System.Windows.Application":
                type = module.DefineType(t, TypeAttributes.Public | TypeAttributes.Class, windowsBase!.GetType("System.Windows.Threading.DispatcherObject"));
                var ctor = type.DefineDefaultConstructor(MethodAttributes.Public);
                il = type.DefineMethod("get_Current", Public | MethodAttributes.Static | MethodAttributes.SpecialName, type, Type.EmptyTypes).GetILGenerator();
                il.Emit(OpCodes.Newobj, ctor);
                il.Emit(OpCodes.Ret);
                return type.CreateType();
            case "System.Windows.Data.CollectionViewSource":
                type = module.DefineType(t, TypeAttributes.Public | TypeAttributes.Class);
                il = type.DefineMethod("GetDefaultView", Public | MethodAttributes.Static, windowsBase!.GetType("System.ComponentModel.ICollectionView"), new[] { typeof(object) }).GetILGenerator();
                il.Emit(OpCodes.Ldnull);
                il.Emit(OpCodes.Ret);
                return type.CreateType();
            default:
                return null;
        }
    }
}
