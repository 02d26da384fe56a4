using System.Collections.Generic;
using System.Collections.ObjectModel;
using CyneNex.Models;

namespace CyneNex.ViewModels
{
	public class LauncherViewModel : BaseViewModel
	{
		public ObservableCollection<ServerViewModel> Servers { get; private set; }

		public LauncherViewModel()
		{
			Servers = new ObservableCollection<ServerViewModel>();
		}

		/// <summary>
		/// Syncs in place, matched by Id, rather than rebuilding, so existing ServerViewModel
		/// instances and their bindings survive.
		/// </summary>
		public void SetServers(List<ServerModel> servers)
		{
			//Получение списка отображаемых серверов, которых нет в новом списке и удаление их из отображаемого
			List<ServerViewModel> toRemove = new List<ServerViewModel>();

			// Removals are collected first because removing from Servers while enumerating it
			// throws.
			foreach (ServerViewModel model in Servers)
			{
				bool deleted = true;

				foreach (ServerModel server in servers)
				{
					if (model.Id == server.Id)
					{
						deleted = false;
						break;
					}
				}

				if (deleted)
				{
					toRemove.Add(model);
				}
			}

			toRemove.ForEach((model) => {
				Servers.Remove(model);
			});
			
			//Получение списка серверов из нов коллекции, которых нет в старой и добавление их в старую
			//А так же обновление уже имеющихся серверов
			foreach (ServerModel server in servers)
			{
				bool added = false;

				foreach (ServerViewModel model in Servers)
				{
					if (model.Id == server.Id)
					{
						model.Sync(server);
						added = true;
						break;
					}
				}

				if(!added)
				{
					// A new entry joins Servers at once, so a duplicate Id later in the list syncs
					// into it instead of being added twice.
					Servers.Add(new ServerViewModel(server));
				}
			}
		}
	}
}
