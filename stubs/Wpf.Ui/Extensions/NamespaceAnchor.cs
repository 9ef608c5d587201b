// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
namespace Wpf.Ui.Extensions;

/// <summary>
/// The program names this namespace in a using line but calls nothing of it; a namespace exists
/// only while it holds a type, so this empty one keeps it.
/// </summary>
internal static class NamespaceAnchor
{
}
