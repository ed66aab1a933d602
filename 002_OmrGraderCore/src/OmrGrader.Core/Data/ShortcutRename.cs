using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace OmrGrader.Core.Data;

/// <summary>
/// Points the installer's own shortcuts at the new name.
///
/// Every shortcut is checked against the install root before it is touched, so a
/// shortcut that shares the name but points elsewhere is never rewritten.
///
/// WScript.Shell is reached through COM — a shortcut that cannot be read is left
/// alone, never thrown on, and the number of shortcuts fixed is returned.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ShortcutRename
{
    public static int Apply(IEnumerable<string> folders, string oldName, string newName,
        string installRoot)
    {
        var fixedCount = 0;
        // The trailing separator keeps a root such as C:\App from matching a target under
        // C:\AppData.
        var root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;

        foreach (var folder in folders)
        {
            var oldPath = Path.Combine(folder, oldName + ".lnk");
            var newPath = Path.Combine(folder, newName + ".lnk");
            if (!File.Exists(oldPath)) continue;
            // This check runs before any move or delete, so a same-named shortcut that points
            // elsewhere stays untouched.
            if (!PointsInto(oldPath, root)) continue;

            // An existing shortcut under the new name means the teacher already
            // created one; renaming over it would silently clobber it.
            if (File.Exists(newPath)) File.Delete(oldPath);
            else File.Move(oldPath, newPath);
            fixedCount++;
        }

        return fixedCount;
    }

    private static bool PointsInto(string lnk, string root)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        // Without WScript.Shell no target can be checked, so no shortcut is touched and the count
        // stays zero.
        if (shellType is null) return false;

        dynamic shell = Activator.CreateInstance(shellType)!;
        // The finally block releases the shell whether the read returns or throws.
        try
        {
            string target = shell.CreateShortcut(lnk).TargetPath ?? "";
            // An empty target fails in GetFullPath and is treated as not ours.
            return Path.GetFullPath(target).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or NotSupportedException)
        {
            // A shortcut we cannot read is one we must not pretend to have fixed
            // and must not blindly overwrite — the caller reports the count.
            return false;
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
