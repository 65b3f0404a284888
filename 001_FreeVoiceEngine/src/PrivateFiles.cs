/*
 * Writes a byte array to a path by first writing a hidden temporary file in the same directory,
 * then moving it over the target, so the target ends up with either its old or its new content.
 * Access is narrowed to the current user: Unix mode bits on the directory and file elsewhere, and
 * an owner-only access list on Windows.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace FreeVoice.Engine;

internal static class PrivateFiles {
    public static void WriteAtomic(string file, byte[] data) {
        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dir, UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
        var temp = Path.Combine(dir, "."+Guid.NewGuid()+".tmp");
        try {
            // Flush(true) pushes the bytes to disk before the rename, and CreateNew fails if the
            // random name already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); }
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite); else RestrictWindows(temp);
            // Permissions are set before the move, so the target never appears with wider access;
            // if any step throws, the finally block deletes the leftover temporary file.
            File.Move(temp, file, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static void RestrictWindows(string file) {
        if (!OperatingSystem.IsWindows()) return;
        // Passing true, false drops inherited rules, so the single rule added below is the only
        // access granted.
        var security = new FileSecurity(); security.SetAccessRuleProtection(true, false);
        var user = WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("Windows身份不可用");
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(file).SetAccessControl(security);
    }
}
