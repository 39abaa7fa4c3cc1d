/*
 * Declares the logger's event handler signature and the codes a logged message carries, with Error
 * as zero.
 */
using System.Threading;
using System.Net.Sockets;

using ADCHNET.Utilities;

namespace ADCHNET
{
	public delegate void LoggerEventHandler(object sender, LoggerEventArgs e);
	
	public enum LoggerEventCode
	{
		Thread  = 4,
		Network = 3,
		Client  = 2,
		Hub     = 1,
		Error   = 0
	}
}
