/*
 * Severity levels passed to the logger with each message.
 */
namespace CyneNex.Sources
{
	enum MessageType { INFO, ERROR, WARNING }
}
