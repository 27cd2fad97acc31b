using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EVRARO;

/// <summary>탐색기에서 파일을 골라 보인다</summary>
public static class ShellReveal
{
    /// <summary>하나면 explorer /select, 여럿이면 폴더마다 한 창에 모두 골라 — 못 띄우면 그 까닭</summary>
    public static string? Reveal(IReadOnlyList<string> paths)
    {
        var found = paths.Select(p => p.TrimEnd('\\', '/')).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (found.Count == 0) return "파일을 찾을 수 없습니다";
        try
        {
            if (found.Count == 1)
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{found[0]}\"") { UseShellExecute = true })?.Dispose();
                return null;
            }
            foreach (var group in found.GroupBy(p => Path.GetDirectoryName(p) ?? p, StringComparer.OrdinalIgnoreCase))
            {
                var folder = ILCreateFromPathW(group.Key);
                var items = group.Select(ILCreateFromPathW).Where(i => i != 0).ToArray();
                try
                {
                    var result = SHOpenFolderAndSelectItems(folder, (uint)items.Length, items, 0);
                    if (result < 0) return "탐색기를 열지 못했습니다 · " + Marshal.GetExceptionForHR(result)?.Message;
                }
                finally
                {
                    foreach (var item in items) ILFree(item);
                    ILFree(folder);
                }
            }
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            return "탐색기를 열지 못했습니다 · " + e.Message;
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint list);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(nint folder, uint count, nint[] items, uint flags);
}
