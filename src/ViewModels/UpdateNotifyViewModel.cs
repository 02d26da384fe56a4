/*
 * Holds changelog entries for binding. SetChangelog appends the given list without clearing, so
 * repeated calls accumulate entries, and a null list throws.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using CyneNex.Sources;

namespace CyneNex.ViewModels
{
	class UpdateNotifyViewModel : BaseViewModel
	{
		public ObservableCollection<ChangelogEntry> Changelogs { get; private set; }

		public UpdateNotifyViewModel()
		{
			Changelogs = new ObservableCollection<ChangelogEntry>();
		}

		public void SetChangelog(List<ChangelogEntry> entries)
		{
			entries.ForEach((entry) => {
				Changelogs.Add(entry);
			});
		}
	}
}
