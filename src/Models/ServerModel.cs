/*
 * Data record for one server entry: identity, display position, client name, address, player
 * counts and status. ServerViewModel wraps one instance and writes through to it, and its Sync
 * reads these properties by name.
 */
namespace CyneNex.Models
{
	public class ServerModel
	{ 
		public int Id { get; set; }

		public int Position { get; set; }

		public string Client { get; set; }

		public string Name { get; set; }

		public string Host { get; set; }

		public int Port { get; set; }

		public int NumPlayers { get; set; }

		public int MaxPlayers { get; set; }

		public int Status { get; set; }

		public ServerModel() { }

		public ServerModel(int id, int position, string client, string name, string host, int port, int numPlayers, int maxPlayers, int status)
		{
			Id = id;
			Position = position;
			Client = client;
			Name = name;
			Host = host;
			Port = port;
			NumPlayers = numPlayers;
			MaxPlayers = maxPlayers;
			Status = status;
		}
	}
}
