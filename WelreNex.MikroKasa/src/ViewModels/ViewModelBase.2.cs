/*
 * Base for view models: OnPropertyChanged raises PropertyChanged, naming the calling member by
 * default. SetField stores a value and notifies only when it differs under the type's default
 * equality, and it returns whether the value changed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelreNex.MikroKasa.ViewModels
{
	public abstract class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;

			field = value;
			this.OnPropertyChanged(propertyName);
			return true;
		}
	}
}
