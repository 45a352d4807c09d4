/*
 * Declares view-model enums for window layout, journal period and data location, and
 * IEditedItemSource for an item being edited, whose AddRevenueItem returns a bool.
 */
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    public enum MainWindowLayout { Landscape, PortraitWide, PortraitNarrow }

    public enum JournalPeriod { Today, ThisMonth, LastMonth, ThisYear, All, Custom }

    public interface IEditedItemSource
    {
        bool HasChangedCompleteItem { get; }
        string EditedItemDescription { get; }
        bool AddRevenueItem();
        void ResetEditedItem();
    }

    public enum DataLocationKind { Program, Settings, Journal, Archive }
}
