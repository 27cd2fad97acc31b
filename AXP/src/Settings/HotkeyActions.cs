using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EVRARO.Shot;

namespace EVRARO;

/// <summary>시스템 전체 단축키가 하는 일.</summary>
public static class HotkeyActions
{
    /// <summary>
    /// 화면 전체(가상 화면), 또는 last 면 캡처 도구가 마지막으로 찍은 영역을 캡처 폴더의 그날 폴더에 PNG 로 저장한다.
    /// 잘 되면 notify 로 알리고 null, 안 되면 알릴 글.
    /// </summary>
    public static async Task<string?> ShotAsync(CommonSettings common, ShotSettings shot, bool last, Action<string> notify)
    {
        common.Reload();
        shot.Reload();
        Rectangle area;
        if (!last) area = SystemInformation.VirtualScreen;
        else if (shot.LastRegion is { } r) area = new((int)r.X, (int)r.Y, (int)r.W, (int)r.H);
        else return "다시 찍을 마지막 영역이 없습니다";
        if (area.Width <= 0 || area.Height <= 0) return "찍을 화면이 없습니다";

        var now = DateTime.Now;
        string folder = Path.Combine(common.ShotCaptureDirectory, ShotTaker.DayFolder(now));
        try
        {
            string path = await Task.Run(() =>
            {
                using var bitmap = new Bitmap(area.Width, area.Height);
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                Directory.CreateDirectory(folder);
                string stem = now.ToString("HH-mm-ss-fff", CultureInfo.InvariantCulture);
                string target = Path.Combine(folder, stem + ".png");
                for (int number = 2; File.Exists(target); number++)
                    target = Path.Combine(folder, $"{stem} ({number}).png");
                bitmap.Save(target, ImageFormat.Png);
                return target;
            });
            notify("화면을 저장했습니다 · " + path);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ExternalException or ArgumentException)
        {
            return "화면을 저장하지 못했습니다 · " + e.Message;
        }
    }
}
