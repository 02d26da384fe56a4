using System.Windows;

namespace CyneNex.Sources
{
	enum MessageType { INFO, ERROR, WARNING }
}
