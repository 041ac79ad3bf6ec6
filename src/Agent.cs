/*
 * Holds one voicemail agent's settings and message state: paths, refresh timing, subscription flag
 * and sorted maps keyed by message hash; ToString prefers the friendly name.
 */
using System;
using System.Collections;

namespace AstStatusMonitor
{
	public class Agent
	{
		public string agentName;
		public string friendlyName;
		public string agentPath;
		public string agentTextURL;
		public string agentLinkText;
		public int refreshInterval;
		public DateTime lastCheckTime;
		public bool subscribed;
		public SortedList items = new SortedList();		// md5 -> file name
		public SortedList newItems = new SortedList();	// md5 -> bool

		public override string ToString()
		{
			return (friendlyName == null) ? agentName : friendlyName;
		}
	}
}
