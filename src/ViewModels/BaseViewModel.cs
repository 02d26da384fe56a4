/*
 * OnChange raises PropertyChanged for the named property and does nothing when there are no
 * subscribers.
 */
using System.ComponentModel;

namespace CyneNex.ViewModels
{
	public abstract class BaseViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnChange(string name) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
