using System.Windows.Input;

namespace EVRARO;

/// <summary>키 글("Ctrl+Shift+S", ",", "1")을 읽은 키 하나. 누른 키와 맞춰 본다.</summary>
public readonly record struct ShortcutKey(ModifierKeys Modifiers, Key Key)
{
    // 키 이름 대신 적는 글.
    static readonly Dictionary<string, Key> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        [","] = Key.OemComma, ["."] = Key.OemPeriod, ["["] = Key.OemOpenBrackets, ["]"] = Key.OemCloseBrackets,
        ["-"] = Key.OemMinus, ["="] = Key.OemPlus, [";"] = Key.OemSemicolon, ["/"] = Key.OemQuestion,
        ["\\"] = Key.OemPipe, ["'"] = Key.OemQuotes, ["`"] = Key.OemTilde,
        ["Esc"] = Key.Escape, ["Backspace"] = Key.Back, ["Del"] = Key.Delete, ["Ins"] = Key.Insert,
    };

    public static bool TryParse(string text, out ShortcutKey key)
    {
        key = default;
        // TrimEntries lets "Ctrl + S" parse. "+" cannot be the key itself, because "Ctrl++" leaves
        // an empty last part, which is rejected. Empty text fails the same way.
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = ModifierKeys.None;
        // Every part before the last must be a modifier. A repeated modifier is harmless, and any
        // unknown word fails.
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": modifiers |= ModifierKeys.Control; break;
                case "alt": modifiers |= ModifierKeys.Alt; break;
                case "shift": modifiers |= ModifierKeys.Shift; break;
                case "win": modifiers |= ModifierKeys.Windows; break;
                default: return false;
            }
        }
        string last = parts[^1];
        Key k;
        // A single digit maps to the top-row keys, for example "3" to Key.D3, never the number
        // pad. Other names must start with a letter and be all letters or digits, so a number such
        // as "42" cannot get through Enum.TryParse as a raw value.
        if (last is [>= '0' and <= '9']) k = Key.D0 + (last[0] - '0');
        else if (!Named.TryGetValue(last, out k)
                 && !(last.Length > 0 && char.IsLetter(last[0]) && last.All(char.IsLetterOrDigit) && Enum.TryParse(last, true, out k)))
            return false;
        // "None" parses as an enum name and is rejected here.
        if (k == Key.None) return false;
        key = new ShortcutKey(modifiers, k);
        return true;
    }

    /// <summary>눌린 키가 이것인가(IME·Alt 가 삼킨 키도 본다, 수식 키는 꼭 같아야).</summary>
    public bool Matches(KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. While an IME
        // is active it reports ImeProcessed.
        var pressed = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            _ => e.Key,
        };
        // Modifiers must match exactly, so Ctrl+Shift+S does not fire Ctrl+S.
        return pressed == Key && e.KeyboardDevice.Modifiers == Modifiers;
    }
}
