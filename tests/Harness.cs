using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AstStatusMonitor.Tests
{
	// Runs the program's Notification form against the stand-in voicemail server (stubs/server.py)
	// on a folder of its own; isolated storage goes to a temporary XDG_CONFIG_HOME.
	public class Harness : IDisposable
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "asm-tests-" + Guid.NewGuid().ToString("N"));

		static Harness()
		{
			Directory.CreateDirectory(ConfigHome);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
			AppDomain.CurrentDomain.DomainUnload += delegate { Directory.Delete(ConfigHome, true); };
		}

		public readonly string Www = Path.Combine(Path.GetTempPath(), "asm-www-" + Guid.NewGuid().ToString("N"));
		public readonly string Url;
		public Notification Form;
		readonly List<Notification> started = new List<Notification>();
		Process server;
		readonly int port;

		public Harness()
		{
			Directory.CreateDirectory(Www);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Url = "http://127.0.0.1:" + port;
			foreach (string file in Directory.GetFiles(ConfigHome, "app.settings", SearchOption.AllDirectories))
				File.Delete(file);
			Notification.configSettings.Clear();
			Notification.activeAgents.Clear();
			File.WriteAllText(Path.Combine(Www, "window.txt"), "has a new voicemail waiting:");
			File.WriteAllText(Path.Combine(Www, "ad.txt"), "<p>Ad text</p>");
		}

		// A config in the server's format; agents are Agent elements.
		public void WriteConfig(string agents, int configCheckInterval = 900)
		{
			File.WriteAllText(Path.Combine(Www, "config.xml"), "<Config>"
				+ "<GlobalRefreshInterval Interval=\"1\" />"
				+ "<GlobalConfigCheckInterval Interval=\"" + configCheckInterval + "\" />"
				+ "<GlobalPath Path=\"" + Url + "/vm\" /><GlobalAdPath Path=\"" + Url + "/ad.txt\" />"
				+ agents.Replace("URL", Url) + "</Config>");
		}

		public void AddMessage(string folder, string file, string content)
		{
			Directory.CreateDirectory(Path.Combine(Www, folder, "AUDIO"));
			File.WriteAllText(Path.Combine(Www, folder, "AUDIO", file), content);
		}

		public void StartServer()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "stubs", "server.py")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "server.py") + "\" " + port + " \"" + Www + "\"")
				{ UseShellExecute = false, RedirectStandardError = true });
			server.BeginErrorReadLine();
			Assert.True(Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10));
		}

		// Starts the program as Program.Main does, its config read from this server.
		public Notification Start()
		{
			typeof(Notification).GetField("sConfigUrl", Any).SetValue(null, Url + "/config.xml");
			// xunit runs each test on a thread of its pool: a WinForms context left on one by an
			// earlier test can hold up the program's web requests there, so the test threads go without.
			WindowsFormsSynchronizationContext.AutoInstall = false;
			SynchronizationContext.SetSynchronizationContext(null);
			Form = new Notification();
			started.Add(Form);
			Form.Show();
			Application.DoEvents();
			return Form;
		}

		// Pumps the UI thread until the condition holds or the time runs out.
		public static bool Pump(Func<bool> condition, double seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(50);
			}
			return true;
		}

		public static object Get(object o, string name)
		{
			return o.GetType().GetField(name, Any).GetValue(o);
		}

		public static object Call(object o, string name, params object[] args)
		{
			return o.GetType().GetMethod(name, Any).Invoke(o, args);
		}

		public string Tooltip { get { return ((NotifyIcon)Get(Form, "taskbarNotifier")).Text; } }

		public string[] SavedSettings
		{
			get { return File.ReadAllLines(Directory.GetFiles(ConfigHome, "app.settings", SearchOption.AllDirectories).Single()); }
		}

		// Opens the tray menu, which builds its items, and returns the item with that text.
		public ToolStripMenuItem MenuItem(params string[] path)
		{
			var menu = (ContextMenuStrip)Get(Form, "taskbarContextMenu");
			menu.Show(0, 0);
			Application.DoEvents();
			ToolStripItemCollection items = menu.Items;
			ToolStripMenuItem item = null;
			foreach (string text in path)
			{
				item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
				items = item.DropDownItems;
			}
			menu.Close();
			return item;
		}

		// A click as the mouse gives it: the menu that holds the item hears of it, then the item.
		public static void Click(ToolStripItem item)
		{
			Call(item.Owner, "OnItemClicked", new ToolStripItemClickedEventArgs(item));
			item.PerformClick();
		}

		public void Dispose()
		{
			foreach (Notification form in started)
			{
				((System.Timers.Timer)Get(form, "queryTimer"))?.Stop();
				((System.Timers.Timer)Get(form, "messageTimer"))?.Stop();
				form.Dispose();
			}
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
				form.Dispose();
			if (server != null && !server.HasExited)
				server.Kill();
			Directory.Delete(Www, true);
		}
	}
}
