using System;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Pomocné výpočty editace víceřádkového textu (poznámky)
    /// </summary>
    public static class NoteEditing
    {
        /// <summary>
        /// Vloží nový řádek na pozici výběru v textu
        /// </summary>
        /// <param name="text">Aktuální obsah</param>
        /// <param name="selectionStart">Začátek výběru</param>
        /// <param name="selectionLength">Délka výběru</param>
        /// <param name="maxLength">Maximální povolená délka po vložení (0 = bez omezení)</param>
        /// <param name="result">Obsah po vložení</param>
        /// <param name="caretIndex">Pozice kurzoru za vloženým oddělovačem</param>
        /// <returns>True, když vložení proběhlo</returns>
        public static bool TryInsertNewLine(string text, int selectionStart, int selectionLength, int maxLength, out string result, out int caretIndex)
        {
            // Null is treated as empty text.
            if (text == null)
            {
                text = string.Empty;
            }
            // Out-of-range positions are clamped. For "ab" with start 5 and length 3, start
            // becomes 2 and length 0, so the line break is appended at the end.
            selectionStart = Math.Max(0, Math.Min(selectionStart, text.Length));
            selectionLength = Math.Max(0, Math.Min(selectionLength, text.Length - selectionStart));
            // This is the length after the selection is replaced by a line break. For 10
            // characters with 3 selected and a two-character Environment.NewLine, it is 9, which a
            // maxLength of 8 rejects.
            int newLength = text.Length - selectionLength + Environment.NewLine.Length;
            // A maxLength of 0 or less means no limit.
            if (maxLength > 0 && newLength > maxLength)
            {
                // On rejection the text is returned unchanged and the caret stays at the start of
                // the selection.
                result = text;
                caretIndex = selectionStart;
                return false;
            }
            result = text.Substring(0, selectionStart) + Environment.NewLine + text.Substring(selectionStart + selectionLength);
            caretIndex = selectionStart + Environment.NewLine.Length;
            return true;
        }
    }
}
