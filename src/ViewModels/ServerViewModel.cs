/*
 * Wraps a ServerModel for binding: each property reads and writes the wrapped model, and each
 * setter raises a change notice. FireCascadeChanges, subscribed to the view model's own event,
 * also announces the derived OnlineText, Load and IsOnline. Sync copies a fresh model's values in
 * by reflection, while Equals and GetHashCode use Id and CompareTo uses Position.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using CyneNex.Models;

namespace CyneNex.ViewModels
{
	public class ServerViewModel : BaseViewModel, IComparable<ServerViewModel>
	{
		private ServerModel Server;

		public int Id { get => Server.Id; }

		public int Position { get => Server.Position; set { Server.Position = value; OnChange("Position"); } }

		public string Client { get => Server.Client; set { Server.Client = value; OnChange("Client"); } }

		public string Name { get => Server.Name; set { Server.Name = value; OnChange("Name"); } }

		public string Host { get => Server.Host; set { Server.Host = value; OnChange("Host"); } }

		public int Port { get => Server.Port; set { Server.Port = value; OnChange("Port"); } }

		public int NumPlayers { get => Server.NumPlayers; set { Server.NumPlayers = value; OnChange("NumPlayers"); } }

		public int MaxPlayers { get => Server.MaxPlayers; set { Server.MaxPlayers = value; OnChange("MaxPlayers"); } }

		public int Status { get => Server.Status; set { Server.Status = value; OnChange("Status"); } }

		public bool IsOnline { get => Server.Status > 0; }

		public string OnlineText { get => $"{Server.NumPlayers} из {Server.MaxPlayers}"; }

		/// <summary>
		/// Load in percent, e.g. 30 of 120 players gives 25; a capacity of zero gives 0.
		/// </summary>
		public float Load => Server.MaxPlayers != 0 ? ((float)Server.NumPlayers / Server.MaxPlayers) * 100 : 0;

		public ServerViewModel(ServerModel server)
		{
			Server = server;

			this.PropertyChanged += FireCascadeChanges;
		}

		private void FireCascadeChanges(object obj, PropertyChangedEventArgs @event)
		{
			var property = @event.PropertyName;

			if (property.Equals("NumPlayers") || property.Equals("MaxPlayers"))
			{
				OnChange("OnlineText");
				OnChange("Load");
			}

			if (property.Equals("Status"))
			{
				OnChange("IsOnline");
			}
		}

		public void Sync(ServerModel server)
		{
			// Sets each writable property, which excludes Id, from the ServerModel property with
			// the same name, raising notices even for unchanged values; a writable property with
			// no ServerModel counterpart would throw.
			foreach(PropertyInfo info in this.GetType().GetProperties())
			{
				if(info.CanWrite)
				{
					info.SetValue(this, server.GetType().GetProperty(info.Name).GetValue(server));
				}
			}
		}

		public override bool Equals(object obj)
		{
			if(obj == null || !this.GetType().Equals(obj.GetType()))
			{
				return false;
			}

			return ((ServerViewModel)obj).Id == this.Id;
		}

		public override int GetHashCode()
		{
			// Equal Ids give equal hashes, as Equals requires.
			return Id * 5;
		}

		public int CompareTo(ServerViewModel other)
		{
			return Position.CompareTo(other.Position);
		}
	}
}
