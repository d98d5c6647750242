/*
 * Signals a closed transport channel, always with the same fixed message.
 */
namespace Devart.Common
{
	internal class ChannelClosedException : CommonException
	{
		public ChannelClosedException() :
			base("Transport channel is closed.", null)
		{}
	}
}
