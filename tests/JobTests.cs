/*
 * Drives the tray program end to end against a local HTTP server that serves a temporary folder.
 * Each test writes a config and message files, starts the server and the Notification form, then
 * pumps the UI thread until tooltips, icons, menus or saved settings show the expected result.
 * Subscriptions and seen hashes are seeded in Notification.configSettings before Start, because
 * each new Harness clears that static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AstStatusMonitor.Tests
{
	public class JobTests : IDisposable
	{
		/// <summary>
		/// WriteConfig replaces URL with the server's address, so the window text and message
		/// folder resolve against the test server, and a one-second refresh keeps polls quick.
		/// </summary>
		const string FrontDesk = "<Agent Name=\"1001\" FriendlyName=\"Front Desk\" RefreshInterval=\"1\" AgentWindowText=\"URL/window.txt\" Path=\"URL/1001\" />";
		const string Hello = "b1946ac92492d2347c6235b4d2611184";	// md5 of "hello\n", sorts before the next message's
		/// <summary>
		/// xunit builds a new instance for each test, so every test gets its own folder, port and
		/// cleared settings, all released in Dispose.
		/// </summary>
		readonly Harness h = new Harness();

		public void Dispose()
		{
			h.Dispose();
		}

		// Front Desk subscribed, as after an earlier Apply, with its messages on the server.
		Notification StartSubscribed(params string[] contents)
		{
			h.WriteConfig(FrontDesk);
			for (int i = 0; i < contents.Length; i++)
				h.AddMessage("1001", "1001.msg000" + i + ".wav", contents[i]);
			h.StartServer();
			// This is set after the harness cleared configSettings, so Start treats Front Desk as
			// subscribed.
			Notification.configSettings["Agent_1001"] = "1";
			return h.Start();
		}

		[Fact]
		public void J1_StartLoadsAgentsFromServer()
		{
			// Agent 1002 gives only a name, so it is expected to take GlobalPath and
			// GlobalRefreshInterval, as the second assert checks.
			h.WriteConfig("<Agent Name=\"1001\" FriendlyName=\"Front Desk\" RefreshInterval=\"7\" Path=\"URL/1001\" /><Agent Name=\"1002\" />");
			h.StartServer();
			h.Start();

			Agent frontDesk = Notification.activeAgents["1001"], other = Notification.activeAgents["1002"];
			Assert.Equal(new object[] { "Front Desk", h.Url + "/1001", 7 }, new object[] { frontDesk.ToString(), frontDesk.agentPath, frontDesk.refreshInterval });
			Assert.Equal(new object[] { "1002", h.Url + "/vm", 1 }, new object[] { other.ToString(), other.agentPath, other.refreshInterval });
			Assert.Equal("No new messages.", h.Tooltip);
		}

		[Fact]
		public void J3_NewMessageAlertsWithNotificationText()
		{
			// With the first message's hash saved as seen, only the second message counts as new.
			Notification.configSettings["MD5_1001"] = Hello;	// seen before
			Notification form = StartSubscribed("hello\n", "new message\n");

			Assert.True(Harness.Pump(() => h.Tooltip == "1 new message" && form.Visible, 10));
			var text = (string)Harness.Call(form, "GetNotificationText");
			Assert.Contains("Front Desk has a new voicemail waiting:", text);
			// The link names the unseen message under the agent's AUDIO folder, not the message
			// that was already seen.
			Assert.Contains("<a href=\"" + h.Url + "/1001/AUDIO/1001.msg0001.wav\">", text);
			Assert.Contains("<p>Ad text</p>", text);
			Assert.True(Harness.Pump(() => ((NotifyIcon)Harness.Get(form, "taskbarNotifier")).Icon == Harness.Get(form, "redState"), 3));
		}
	
		[Fact]
		public void J2_ConfigureSavesSubscriptionsAndAutoStart()
		{
			const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
			// This finds the first missing key in the Run chain, or null if all of them exist; the
			// finally block deletes only that subtree, so keys created during the test go and
			// existing ones stay.
			string created = new[] { "Software", @"Software\Microsoft", @"Software\Microsoft\Windows", @"Software\Microsoft\Windows\CurrentVersion", Run }
				.FirstOrDefault(k => Registry.CurrentUser.OpenSubKey(k) == null);
			try
			{
				h.WriteConfig(FrontDesk + "<Agent Name=\"1002\" />");
				h.StartServer();
				h.Start();
				Harness.Click(h.MenuItem("Configure..."));
				ConfigForm config = Application.OpenForms.OfType<ConfigForm>().Single();
				var list = (CheckedListBox)Harness.Get(config, "agentChecklist");
				// The checklist holds Agent objects, so the item is found by the agent itself and
				// shown by its ToString.
				list.SetItemChecked(list.Items.IndexOf(Notification.activeAgents["1001"]), true);
				((CheckBox)Harness.Get(config, "autoStart")).Checked = false;
				((Button)Harness.Get(config, "button1")).PerformClick();

				Assert.True(Notification.activeAgents["1001"].subscribed);
				Assert.Equal(new[] { "AutoStart=0", "Agent_1001=1", "Agent_1002=0" }, h.SavedSettings);
				// With auto start off, no Run value is left for the program.
				Assert.Null(Registry.CurrentUser.OpenSubKey(Run).GetValue("ZALTEZA_StatusMon"));
				var again = new ConfigForm();
				again.Show();
				list = (CheckedListBox)Harness.Get(again, "agentChecklist");
				Assert.Equal(new[] { "Front Desk" }, list.CheckedItems.Cast<Agent>().Select(a => a.ToString()));
				Assert.False(((CheckBox)Harness.Get(again, "autoStart")).Checked);
			}
			finally
			{
				if (created != null)
					Registry.CurrentUser.DeleteSubKeyTree(created);
			}
		}

		[Fact]
		public void J4_DismissHidesWindowAndKeepsPolling()
		{
			Notification form = StartSubscribed("hello\n");
			Assert.True(Harness.Pump(() => form.Visible, 10));

			// Close only hides the popup; the form stays alive and its timers keep polling.
			form.Close();
			Assert.False(form.Visible);
			Assert.False(form.IsDisposed);
			Assert.False(Harness.Pump(() => ((NotifyIcon)Harness.Get(form, "taskbarNotifier")).Icon == Harness.Get(form, "redState"), 2));
			h.AddMessage("1001", "1001.msg0001.wav", "new message\n");
			// No hash is saved as seen, so the old and the new message both count.
			Assert.True(Harness.Pump(() => h.Tooltip == "2 new messages", 10));
		}

		[Fact]
		public void J5_ArchivesListsAndPlaysMessages()
		{
			Notification.configSettings["MD5_1001"] = Hello;
			StartSubscribed("hello\n", "new message\n");
			Assert.True(Harness.Pump(() => h.Tooltip == "1 new message", 10));

			ToolStripMenuItem[] messages = h.MenuItem("Archives", "Front Desk").DropDownItems.Cast<ToolStripMenuItem>().ToArray();
			// Items follow the agent's sorted hash order, which puts hello first; the bold one is
			// unseen.
			Assert.Equal(new[] { "Message 1", "Message 2" }, messages.Select(m => m.Text));
			Assert.Equal(new[] { false, true }, messages.Select(m => m.Font.Bold));
			var output = new StringWriter();
			TextWriter stdout = Console.Out;
			// The player control writes the URL it is asked to play to standard output, which is
			// captured here.
			Console.SetOut(output);
			try { Harness.Click(messages[1]); }
			finally { Console.SetOut(stdout); }
			Assert.Contains("launchURL " + h.Url + "/1001/AUDIO/1001.msg0001.wav", output.ToString());
			Assert.True(Harness.Pump(() => h.Tooltip == "No new messages.", 3));

			// With no subscribed agent, Archives holds a single disabled placeholder.
			Notification.activeAgents["1001"].subscribed = false;
			ToolStripItem empty = h.MenuItem("Archives").DropDownItems.Cast<ToolStripItem>().Single();
			Assert.Equal("No subscriptions...", empty.Text);
			Assert.False(empty.Enabled);
		}

		[Fact]
		public void J6_PauseStopsPolling()
		{
			StartSubscribed();
			Harness.Click(h.MenuItem("Pause"));
			h.AddMessage("1001", "1001.msg0000.wav", "hello\n");
			// Seven seconds spans several one-second refreshes, none of which may run while
			// paused.
			Assert.False(Harness.Pump(() => h.Tooltip != "No new messages.", 7));

			Harness.Click(h.MenuItem("Unpause"));
			Assert.True(Harness.Pump(() => h.Tooltip == "1 new message", 10));
			Assert.NotNull(h.MenuItem("Pause"));
		}

		[Fact]
		public void J7_ExitRemembersSeenMessages()
		{
			Notification form = StartSubscribed("hello\n");
			Assert.True(Harness.Pump(() => h.Tooltip == "1 new message", 10));
			Harness.Click(h.MenuItem("Exit"));
			Assert.True(form.IsDisposed);
			Assert.Contains("Agent_1001=1", h.SavedSettings);
			Assert.Contains("MD5_1001=" + Hello, h.SavedSettings);

			// Clearing the statics makes Start reload settings from the saved file, as a new run
			// would.
			Notification.configSettings.Clear();	// a new start
			Notification.activeAgents.Clear();
			h.Start();
			Assert.True(Harness.Pump(() => Notification.activeAgents["1001"].items.Count == 1, 10));
			// The restored hash marks hello as seen, so the tooltip stays unchanged.
			Assert.False(Harness.Pump(() => h.Tooltip != "No new messages.", 2));
		}

		[Fact]
		public void J8_ConfigRefreshAddsAgentsAndKeepsMessages()
		{
			h.WriteConfig(FrontDesk, 1);
			h.AddMessage("1001", "1001.msg0000.wav", "hello\n");
			h.StartServer();
			Notification.configSettings["Agent_1001"] = "1";
			h.Start();
			Assert.True(Harness.Pump(() => h.Tooltip == "1 new message", 10));
			Agent frontDesk = Notification.activeAgents["1001"];
			string config = Path.Combine(h.Www, "config.xml");
			DateTime modified = File.GetLastWriteTimeUtc(config);

			h.WriteConfig(FrontDesk + "<Agent Name=\"1003\" />", 1);
			// With the old write time restored, the rewritten config is expected to be ignored;
			// only a newer time should make the program reload it.
			File.SetLastWriteTimeUtc(config, modified);
			Assert.False(Harness.Pump(() => Notification.activeAgents.ContainsKey("1003"), 7));
			File.SetLastWriteTimeUtc(config, modified.AddSeconds(10));
			Assert.True(Harness.Pump(() => Notification.activeAgents.ContainsKey("1003"), 10));
			// Reloading keeps the existing Agent object and the messages it already listed.
			Assert.Same(frontDesk, Notification.activeAgents["1001"]);
			Assert.Equal("1001.msg0000.wav", frontDesk.items[Hello]);
		}

		[Fact]
		public void ErrorPaths_ServerDownAtStartAndMissingMessageList()
		{
			h.WriteConfig("<Agent Name=\"1002\" />" + FrontDesk);	// 1002's folder has no AUDIO list
			h.AddMessage("1001", "1001.msg0000.wav", "hello\n");
			Notification.configSettings["Agent_1001"] = Notification.configSettings["Agent_1002"] = "1";
			h.Start();
			Assert.Empty(Notification.activeAgents);

			h.StartServer();
			// The program is expected to retry the config once the server is up, then poll both
			// agents.
			Assert.True(Harness.Pump(() => h.Tooltip == "1 new message", 15));
			Assert.Empty(Notification.activeAgents["1002"].items);
			// A missing message list still counts as a check: items stay empty, but lastCheckTime
			// is set.
			Assert.NotEqual(DateTime.MinValue, Notification.activeAgents["1002"].lastCheckTime);
		}
	}
}
