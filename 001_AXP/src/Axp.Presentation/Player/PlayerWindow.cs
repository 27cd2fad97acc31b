using System.Windows;

namespace EVRARO;

public partial class PlayerWindow : Window
{
    internal readonly record struct Track(long Id, string Type, string Title, string Lang, string Codec, bool External, string ExternalFile, int? FfIndex);

    internal enum Entry
    {
        Media,
        List,
        Refused,
    }

    internal enum GrabOutcome
    {
        Frame,
        Empty,
        TimedOut,
        Failed,
    }

    struct NativePoint
    {
        public int X;
        public int Y;
    }

    struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    struct PlacementPoint
    {
        public int X;
        public int Y;
    }

    struct PlacementRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    struct WindowPlacement
    {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public PlacementPoint MinPosition;
        public PlacementPoint MaxPosition;
        public PlacementRect NormalPosition;
    }
}
