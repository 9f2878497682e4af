/*
 * Filters typing by translating each pressed key into the character the current keyboard layout
 * and modifier state would produce. The key is suppressed when that character fails the
 * AllowedChars pattern.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace Prirorio.Controls
{
    public class RegExTextBox : TextBox
    {
        [DllImport("user32.dll")]
        public static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
            [Out, MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pwszBuff, int cchBuff, uint wFlags);

        [DllImport("user32.dll")]
        private static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, MapType uMapType);

        public enum MapType : uint
        {
            MapvkVkToVsc = 0x00,
            MapvkVscToVk = 0x01,
            MapvkVkToChar = 0x02,
            MapvkVscToVkEx = 0x03,
        }

        public RegExTextBox()
        {
            KeyDown += OnKeyDown;
        }

        public string AllowedChars { get; set; }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            var pressedChar = GetCharFromKey(e.Key);

            // A blank AllowedChars lets every key through. IsMatch searches anywhere, so the
            // pattern is tested against the single-character string, and setting Handled keeps the
            // key from being treated as typed.
            if (!string.IsNullOrWhiteSpace(AllowedChars) && !Regex.IsMatch(pressedChar.ToString(), AllowedChars))
                e.Handled = true;
        }

        private static char GetCharFromKey(Key key)
        {
            var ch = ' ';

            var virtualKey = KeyInterop.VirtualKeyFromKey(key);
            var keyboard = new byte[256];
            // The captured key state includes Shift and Caps Lock, so ToUnicode can return 'A'
            // rather than 'a' for the same key.
            GetKeyboardState(keyboard);

            var scanCode = MapVirtualKey((uint)virtualKey, MapType.MapvkVkToVsc);
            var stringBuilder = new StringBuilder(2);

            var result = ToUnicode((uint)virtualKey, scanCode, keyboard, stringBuilder, stringBuilder.Capacity, 0);
            // A result of 0 means no character and -1 a dead key; both leave the default space, so
            // keys such as arrows are checked as ' '. A longer result keeps only its first
            // character.
            switch (result)
            {
                case -1:
                    break;
                case 0:
                    break;
                case 1:
                    ch = stringBuilder[0];
                    break;
                default:
                    ch = stringBuilder[0];
                    break;
            }

            return ch;
        }
    }
}
