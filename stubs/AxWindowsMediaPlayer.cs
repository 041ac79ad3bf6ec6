// Stand-in for Windows Media Player's ActiveX control (AxWMPLib), which can't be had here:
// a plain control that writes the URL it is asked to play to standard output.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AxWMPLib
{
	public class AxWindowsMediaPlayer : Control, ISupportInitialize
	{
		public AxHost.State OcxState { get; set; }

		public void BeginInit() { }

		public void EndInit() { }

		public void launchURL(string url)
		{
			Console.WriteLine("launchURL " + url);
		}
	}
}
