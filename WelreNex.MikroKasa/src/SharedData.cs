/*
 * Holds two bindable values shared through change notification: whether the revenue type may be
 * changed, and the chosen revenue type. Each setter ignores an equal value, so PropertyChanged is
 * raised only on a real change.
 */
namespace WelreNex.MikroKasa
{
    public sealed class SharedData : System.ComponentModel.INotifyPropertyChanged
    {
        private bool m_canChangeRevenueType;
        
        private Model.RevenueType m_revenueType;

        public SharedData()
        {
            // Changing the revenue type is allowed from the start, while RevenueType keeps the
            // enum's default value.
            m_canChangeRevenueType = true;
        }

        public bool CanChangeRevenueType
        {
            get => m_canChangeRevenueType;
            set
            {
                if (value == m_canChangeRevenueType)
                    return;
                m_canChangeRevenueType = value;
                OnPropertyChanged();
            }
        }

        public Model.RevenueType RevenueType
        {
            get => m_revenueType;
            set
            {
                if (value == m_revenueType)
                    return;
                m_revenueType = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters pass no string.
        /// Nothing is raised while there are no subscribers.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this,
                                    new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
