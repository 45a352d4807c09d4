/*
 * Base for view models that raises INotifyPropertyChanged with the caller's member name by
 * default, so a property setter needs no explicit name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>Základ ViewModelů – notifikace změn vlastností.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the default equality comparer; on equal values it stores nothing and raises
            // nothing. The returned bool lets callers raise dependent properties only after an
            // actual change.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
