/*
 * Contract that returns a non-generic suggestion list for a filter string, plus an enum for the
 * icon's side.
 */
using System.Collections;

namespace WelreNex.MikroKasa.Components.AutoCompleteTextBox
{
    public interface ISuggestionProvider
    {
        IEnumerable GetSuggestions(string filter);
        bool HasData { get; }
    }

    public enum IconPlacement
    {
        Left,
        Right
    }
}
