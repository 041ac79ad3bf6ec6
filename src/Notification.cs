/*
 * Runs as a hidden tray application that polls web servers for new audio messages from subscribed
 * agents and alerts the user. On load it reads cached key=value settings, downloads an XML agent
 * configuration, and starts two timers. A 5-second poll refreshes the configuration when due and
 * downloads each due agent's hash list. A half-second tracker counts unread hashes, updates the
 * tray icon and text, and pops up an HTML summary. Each agent's items and newItems tables are
 * touched from timer threads and the UI, which lock the agent around iteration and replacement.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using System.Net;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;

namespace AstStatusMonitor
{
	public class Notification : System.Windows.Forms.Form
	{
	    /// <summary>
	    /// Shared with ConfigForm. Holds fetchInterval, AutoStart, Agent_&lt;name&gt; flags
	    /// ("1"/"0") and MD5_&lt;name&gt; comma-separated hash lists, all persisted as key=value
	    /// lines.
	    /// </summary>
	    public static ConcurrentDictionary<string, string> configSettings = new ConcurrentDictionary<string, string>();
	    /// <summary>
	    /// Keyed by agent name. GetConfigFromServer swaps in a whole new dictionary instead of
	    /// editing this one, so a loop already running keeps iterating the old set.
	    /// </summary>
	    public static Dictionary<string, Agent> activeAgents = new Dictionary<string, Agent>();
	    /// <summary>
	    /// Seconds; also the fallback when fetchInterval or an Interval attribute fails to parse.
	    /// </summary>
	    private static int kDefaultRefreshInterval = 30;
	    private static int kDefaultConfigCheckInterval = 900;	// 15 minutes
	    private static string sDefaultUrl = null;
	    private static string sAdUrl = null;
	    private static string sConfigUrl = Properties.Settings.Default.ConfigUrl;
	    /// <summary>
	    /// Hash lines equal to this value are skipped by CheckMD5s and never become items.
	    /// </summary>
	    private static string sNoSoundMD5Hash = "dd5a91d047d8d724e40506d745c09fcb";
	    
	    private System.ComponentModel.IContainer components;
	    private System.Windows.Forms.NotifyIcon taskbarNotifier;
	    private System.Windows.Forms.ContextMenuStrip taskbarContextMenu;
	    private System.Windows.Forms.ToolStripMenuItem setReceptionistModeToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem setIVRModeToolStripMenuItem;
	    private System.Windows.Forms.ToolStripMenuItem configureToolStripMenuItem;
	    private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
	    private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
	    private AxWMPLib.AxWindowsMediaPlayer axWindowsMediaPlayer1;
	    private System.Windows.Forms.WebBrowser webBrowser1;
	    private int refreshInterval;
	    /// <summary>
	    /// Stays 0 until a GlobalConfigCheckInterval element is parsed, and at 0 PollURL requests
	    /// the configuration again on every 5-second tick.
	    /// </summary>
	    private int configCheckInterval;
	    private System.Timers.Timer queryTimer;
	    private System.Timers.Timer messageTimer;
	    private System.Drawing.Icon greenState;
	    private System.Drawing.Icon redState;
	    private System.Drawing.Icon errState;
	    /// <summary>
	    /// Set by CheckMD5s when a hash first appears. Cleared by closing the popup or playing a
	    /// message. While false, the tracker never turns the icon red or shows the popup.
	    /// </summary>
	    private bool alertNotification = false;
	    /// <summary>
	    /// Cleared once the popup has been shown, so each batch of new hashes opens the window
	    /// once.
	    /// </summary>
	    private bool showNotificationWindow = false;

	    private bool enablePolling = true;
	    /// <summary>
	    /// Separates Exit from closing the popup; only when set does OnClosing let the form close
	    /// and save settings.
	    /// </summary>
	    private bool exitRequested = false;
	    /// <summary>
	    /// Last-Modified of the last applied configuration; MinValue makes the first response
	    /// always apply.
	    /// </summary>
	    private DateTime lastModified = DateTime.MinValue;
	    private DateTime lastConfigCheck = DateTime.Today;
 
	    protected override void Dispose( bool disposing )
	    {
	    	if( disposing && components != null ) 
	    	{
				components.Dispose();
				taskbarNotifier.Dispose();	// Mono's NotifyIcon doesn't join its container
			}
			base.Dispose( disposing );
	    }
	    
	    private void InitializeComponent()
	    {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Notification));
			this.taskbarNotifier = new System.Windows.Forms.NotifyIcon(this.components);
			this.taskbarContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.setReceptionistModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.setIVRModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.configureToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.axWindowsMediaPlayer1 = new AxWMPLib.AxWindowsMediaPlayer();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.taskbarContextMenu.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.axWindowsMediaPlayer1)).BeginInit();
			this.SuspendLayout();
			// 
			// taskbarNotifier
			// 
			this.taskbarNotifier.ContextMenuStrip = this.taskbarContextMenu;
			this.taskbarNotifier.Icon = ((System.Drawing.Icon)(resources.GetObject("taskbarNotifier.Icon")));
			this.taskbarNotifier.Text = "Status";
			this.taskbarNotifier.Visible = true;
			// 
			// taskbarContextMenu
			// 
			this.taskbarContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.setReceptionistModeToolStripMenuItem,
            this.setIVRModeToolStripMenuItem,
            this.configureToolStripMenuItem,
            this.toolStripSeparator1,
            this.exitToolStripMenuItem});
			this.taskbarContextMenu.Name = "taskbarContextMenu";
			this.taskbarContextMenu.Size = new System.Drawing.Size(193, 98);
			this.taskbarContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.taskbarContextMenu_Opening);
			// 
			// setReceptionistModeToolStripMenuItem
			// 
			this.setReceptionistModeToolStripMenuItem.Name = "setReceptionistModeToolStripMenuItem";
			this.setReceptionistModeToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
			this.setReceptionistModeToolStripMenuItem.Text = "Set Receptionist Mode";
			// 
			// setIVRModeToolStripMenuItem
			// 
			this.setIVRModeToolStripMenuItem.Name = "setIVRModeToolStripMenuItem";
			this.setIVRModeToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
			this.setIVRModeToolStripMenuItem.Text = "Set IVR Mode";
			// 
			// configureToolStripMenuItem
			// 
			this.configureToolStripMenuItem.Name = "configureToolStripMenuItem";
			this.configureToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
			this.configureToolStripMenuItem.Text = "Configure...";
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(189, 6);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
			this.exitToolStripMenuItem.Text = "Exit";
			// 
			// axWindowsMediaPlayer1
			// 
			this.axWindowsMediaPlayer1.Enabled = true;
			this.axWindowsMediaPlayer1.Location = new System.Drawing.Point(0, 0);
			this.axWindowsMediaPlayer1.Name = "axWindowsMediaPlayer1";
			this.axWindowsMediaPlayer1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWindowsMediaPlayer1.OcxState")));
			this.axWindowsMediaPlayer1.Size = new System.Drawing.Size(18, 13);
			this.axWindowsMediaPlayer1.TabIndex = 1;
			this.axWindowsMediaPlayer1.Visible = false;
			// 
			// webBrowser1
			// 
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 0);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.ScriptErrorsSuppressed = true;
			this.webBrowser1.Size = new System.Drawing.Size(322, 47);
			this.webBrowser1.TabIndex = 3;
			this.webBrowser1.Url = new System.Uri("about:blank", System.UriKind.Absolute);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.CausesValidation = false;
			this.ClientSize = new System.Drawing.Size(322, 47);
			this.Controls.Add(this.webBrowser1);
			this.Controls.Add(this.axWindowsMediaPlayer1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Location = new System.Drawing.Point(800, 600);
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(10000, 10000);
			this.MinimizeBox = false;
			this.Name = "Notification";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "New Messages";
			this.TopMost = true;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Load += new System.EventHandler(this.Form1_Load);
			this.taskbarContextMenu.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.axWindowsMediaPlayer1)).EndInit();
			this.ResumeLayout(false);
	    }
		
		
		
	    // Constructor
	    public Notification()
	    {
	        InitializeComponent();
	    }
	    
	    /// <summary>
	    /// The fetchInterval default is set before the file is read so a saved value overrides it.
	    /// Settings load before GetConfigFromServer so Agent_ and MD5_ keys exist when agents are
	    /// built.
	    /// </summary>
	    private void Form1_Load(object sender, EventArgs e)
	    {
	        // Default configuration items
	        configSettings["fetchInterval"] = kDefaultRefreshInterval.ToString();
	        
	        // Retrieve cached configuration settings
	        try
	        {
		        string line = "";
		        System.IO.IsolatedStorage.IsolatedStorageFile isoStore = 
		        	System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForAssembly();
	            // OpenOrCreate guarantees app.settings exists for the later Truncate opens, which
	            // require an existing file.
	            System.IO.IsolatedStorage.IsolatedStorageFileStream dataFile = 
	            	new System.IO.IsolatedStorage.IsolatedStorageFileStream("app.settings", System.IO.FileMode.OpenOrCreate, isoStore);
				System.IO.StreamReader sr = new System.IO.StreamReader(dataFile);
				while(!sr.EndOfStream)
				{
					line = sr.ReadLine();
					// Splits at the first '=': "Agent_Sales=1" gives key "Agent_Sales" and value
					// "1". A line without '=' makes Substring throw, and the catch skips that line
					// and every line after it.
					string key = line.Substring(0, line.IndexOf('='));
					string val = line.Substring(line.IndexOf('=')+1);
					configSettings[key] = val;
				}
				sr.Close();
	        }
	        catch(Exception)
	        {
	        }
	        try
	        {
		        refreshInterval = int.Parse(configSettings["fetchInterval"]);
	        }
	        catch(Exception)
	        {
		        refreshInterval = kDefaultRefreshInterval;
	        }
	        this.ShowIcon = true;
	        greenState = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("AstStatusMonitor.greenState.ico"));
	        redState = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("AstStatusMonitor.redState.ico"));
	        errState = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("AstStatusMonitor.errState.ico"));
	        // The menu is rebuilt on every opening, so clicks are dispatched here by item text.
	        taskbarContextMenu.ItemClicked += new ToolStripItemClickedEventHandler(this.taskbarContextMenu_ItemClicked);

	        // Now manage the state. Retrieve the saved state of the station from server!
	        GetConfigFromServer();
			// System.Timers.Timer raises Elapsed on pool threads, so PollURL and
			// UpdateMessageTracking must Invoke to change controls.
			this.queryTimer = new System.Timers.Timer();
			this.queryTimer.Elapsed += new ElapsedEventHandler(this.PollURL);
			// Each agent is still throttled by its own refreshInterval; this tick only sets how
			// finely that is checked.
			this.queryTimer.Interval = 5000;
			this.queryTimer.Start();
			
			// Start a new messageTimer to watch for new messages
			this.messageTimer = new System.Timers.Timer();
			this.messageTimer.Elapsed += new ElapsedEventHandler(this.UpdateMessageTracking);
			this.messageTimer.Interval = 500;
			this.messageTimer.Start();
			
			// Hide the form
			Visible = false;
	    }
	    
	    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	    {
	    	// Closing the popup only hides it and clears the alert, so the icon returns to green
	    	// on the next tracker tick.
	    	if(exitRequested == false)
	    	{
		    	Visible = false;
		    	e.Cancel = true;
		    	alertNotification = false;
	    	}
	    	else
	    	{
				System.IO.IsolatedStorage.IsolatedStorageFile isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForAssembly();
	            System.IO.IsolatedStorage.IsolatedStorageFileStream dataFile = new System.IO.IsolatedStorage.IsolatedStorageFileStream("app.settings", System.IO.FileMode.Truncate, isoStore);
				System.IO.StreamWriter sw = new System.IO.StreamWriter(dataFile);
				// Writes every setting, replacing the file's whole content.
				foreach(string key in configSettings.Keys)
				{
					sw.WriteLine(key+"="+configSettings[key]);
				}
				sw.Close();
		    }
	        base.OnClosing (e);
	    }
	    
	    /// <summary>
	    /// Downloads the agent XML and parses it only when Last-Modified is newer than the last
	    /// applied value. Any failure is swallowed and leaves activeAgents and the icon unchanged.
	    /// That includes a missing header, since DateTime.Parse throws on null.
	    /// </summary>
	    private void GetConfigFromServer()
	    {
	        WebRequest req = null;
	        WebResponse resp = null;
	        XmlReader reader = null;
	        System.IO.Stream respStream = null;
	        try
	        {
		        // Stamped before the request, so a failing server is retried only after
		        // configCheckInterval seconds.
		        lastConfigCheck = DateTime.Now;
		        req = WebRequest.Create(sConfigUrl);
		        resp = req.GetResponse();
		        
		        string mod = resp.Headers["Last-Modified"];
		        DateTime mods = DateTime.Parse(mod);
		        
		        // On an equal or older timestamp the method returns early, and the finally block
		        // still closes the response.
		        if(lastModified >= mods)
		        	return;
        		
        		// Updated before parsing, so if parsing then fails, the same file is not parsed
        		// again until its Last-Modified changes.
        		lastModified = mods;
		        
		        respStream = resp.GetResponseStream();
		        
		        reader = new XmlTextReader(respStream);
		        
		        // Agents missing from the new XML drop out when this dictionary replaces
		        // activeAgents. Agents still listed keep their Agent objects, tables and
		        // subscription flags.
		        Dictionary<string, Agent> newAgents = new Dictionary<string, Agent>();
		        Agent agent = null;
		        while(reader.Read())
		        {
			        if(reader.Name.Equals("GlobalRefreshInterval"))
			        {
				        try
				        {
					        refreshInterval = int.Parse(reader.GetAttribute("Interval"));
				        }
				        catch(Exception)
				        {
					        refreshInterval = kDefaultRefreshInterval;
				        }
			        }
			        else if(reader.Name.Equals("GlobalConfigCheckInterval"))
			        {
				        try
				        {
					        configCheckInterval = int.Parse(reader.GetAttribute("Interval"));
				        }
				        catch(Exception)
				        {
					        configCheckInterval = kDefaultConfigCheckInterval;
				        }
			        }
			        else if(reader.Name.Equals("GlobalPath"))
			        {
		        		sDefaultUrl = reader.GetAttribute("Path");
			        }
			        else if(reader.Name.Equals("GlobalAdPath"))
			        {
		        		sAdUrl = reader.GetAttribute("Path");
			        }
			        else if(reader.Name.Equals("Agent"))
			        {
				        string agentName = reader.GetAttribute("Name");
				        if(activeAgents.ContainsKey(agentName))
				        {
					        agent = activeAgents[agentName];
					        // Cleared so GetNotificationText downloads the link text again.
					        agent.agentLinkText = null;
				        }
				        else
				        {
					        agent = new Agent();
					        agent.agentName= reader.GetAttribute("Name");
				        }
				        try
				        {
					        // A missing attribute means int.Parse(null), which throws, so the
					        // agent takes the global refreshInterval parsed so far. A
					        // GlobalRefreshInterval or GlobalPath element placed after this agent
					        // does not apply to it.
					        agent.refreshInterval = int.Parse(reader.GetAttribute("RefreshInterval"));
				        }
				        catch(Exception)
				        {
					        agent.refreshInterval = refreshInterval;
				        }
				        
				        agent.agentPath = reader.GetAttribute("Path");
						if(agent.agentPath == null)
							agent.agentPath = sDefaultUrl;
							
				        agent.friendlyName = reader.GetAttribute("FriendlyName");
				        agent.agentTextURL = reader.GetAttribute("AgentWindowText");
				        // Cached hashes enter newItems as false, so messages already known before
				        // a restart do not alert again.
				        GetCachedMD5s(agent);
				        
				        string val = "";
				        if(configSettings.TryGetValue("Agent_"+agent.agentName, out val) && val == "1")
				        	agent.subscribed = true;				        
				        
				        // Add throws on a duplicate Name, which abandons the whole refresh and
				        // keeps the old activeAgents.
				        newAgents.Add(agent.agentName, agent);
			        }
		        }
		        activeAgents = newAgents;
				// Invoke reaches the UI thread when this runs from the poll timer.
				this.Invoke((MethodInvoker)delegate {
				this.taskbarNotifier.Icon = greenState;
				this.taskbarNotifier.Text = "No new messages.";
				});
			}
			catch(Exception)
			{
			}
			finally
			{
				if(reader != null) 
					reader.Close();
				if(resp != null) 
					resp.Close();
				if(req != null) 
					req.Abort();
				if(respStream != null) 
				{
					respStream.Close();
  					respStream.Dispose();
  				}
			}
	    }
	    
	    private void GetCachedMD5s(Agent agent)
	    {
	    	string settingsKey = "MD5_"+agent.agentName;
	    	string md5s = "";
	    	if(true == configSettings.TryGetValue(settingsKey, out md5s))
	    	{
		    	// "h1,h2" gives two newItems keys, each set to false.
		    	foreach(string md5 in md5s.Split(new char[] { ',' }))
		    	{
		    		agent.newItems[md5] = false;
		    	}
	    	}
	    }

	    private String GetNotificationText()
	    {
	    	string header = "<html><body style=\"font-family: Arial; font-size: 10pt;\">";
	    	string body = "";
	    	Dictionary<string, string> links = new Dictionary<string, string>();
	    	Dictionary<string, string> titles = new Dictionary<string, string>();
	    	foreach(Agent agent in activeAgents.Values)
	    	{
		    	lock(agent)
		    	foreach(string key in agent.items.Keys)
		    	{
		    		string filename = (string)agent.items[key];
		    		// items maps hash to file name; "Sales.0412.wav" has prefix "Sales". A name
		    		// with no dot makes Substring throw.
		    		if(filename.Substring(0, filename.IndexOf('.')) == agent.agentName)
		    		{
		    			if((bool)agent.newItems[key] == false)
		    				continue;
		    				
		    			string title = (agent.friendlyName == null) ? agent.agentName : agent.friendlyName;
				    	// Fetched once and cached until the next config refresh clears it. A
				    	// failed fetch returns "", which the list below replaces with the generic
				    	// wording.
				    	if(agent.agentLinkText == null)
				    		agent.agentLinkText = GetLinkText(agent.agentTextURL);			    		
			    		titles[title] = agent.agentLinkText;
			    			
				    	links[title] = agent.agentPath+"/AUDIO/"+filename;
				    	break;
		    		}
		    	}
	    	}
	    	
	    	foreach(string title in links.Keys)
	    		body += "<li>" + title + " " + (titles[title] != "" ? titles[title] : " has a new ") + " <a href=\"" + links[title] + "\">Message</a></li>";
	    	
	    	if(body.Length > 0)
	    	{
	    		header += "<ul style=\"margin-left: 10px\">";
	    		header += body;
	    		// The content from sAdUrl is appended inside the list; a null sAdUrl adds nothing.
	    		header += this.GetLinkText(sAdUrl);
	    		header += "</ul></html></body>";
	    	}
	    	else
	    		header = "";
	    	return header;
	    }
	    
	    /// <summary>
	    /// Returns the response body, or "" when link is null or any step fails.
	    /// </summary>
	    private String GetLinkText(string link)
	    {
	    	WebRequest wReq = null;
	    	WebResponse wRes = null;
	    	System.IO.StreamReader sr = null;
	    	string content = "";
	    	if(link != null)
	    	{
		    	try
		    	{
			    	wReq = WebRequest.Create(link);
			    	wRes = wReq.GetResponse();
					sr = new System.IO.StreamReader(wRes.GetResponseStream());
					while(!sr.EndOfStream)
					{
						// ReadLine strips line endings, so the lines are joined with nothing
						// between them.
						content += sr.ReadLine();
					}
		    	}
		    	catch(Exception)
		    	{
			    	content = "";
		    	}
		    	finally
		    	{
		    		if(sr != null) { sr.Close(); sr.Dispose(); }
		    		if(wRes != null) { wRes.Close(); }
		    		if(wReq != null) { wReq.Abort(); }
		    	}
		    }
		    return content;
	    }
	    
	    private delegate void SetNotificationTextCallback(string text);

    	private void SetNotificationText(string s)
    	{
     	   	webBrowser1.DocumentText = s;
     	   	this.ShowNotificationWindow();
			// Cleared after showing, so the next tick does not reopen the window until CheckMD5s
			// finds another new hash.
			showNotificationWindow = false;
    	    
   		}
   		
	    /// <summary>
	    /// Runs every 500 ms on a pool thread. The icon turns red only when new items exist, an
	    /// alert is pending, popup text exists and the icon is green; otherwise it is set green.
	    /// While an alert stands, the icon therefore alternates red and green each tick.
	    /// </summary>
	    private void UpdateMessageTracking(object sender, ElapsedEventArgs e)
	    {
	    	int num = NewMessageCount;
	    	bool alertIcon = false;
	    	if(num > 0)
	    	{
		    	this.Invoke((MethodInvoker)delegate { taskbarNotifier.Text = ""+num + " new message"+(num>1?"s":""); });
	    		string txt = GetNotificationText();
	    		if(alertNotification && txt.Length > 0)
	    		{
		    		if(taskbarNotifier.Icon.Equals(greenState))
		    		{
		    			alertIcon = true;
		    		}
				    if(showNotificationWindow && txt.Length > 0)
				    {
				        // The browser must be updated on its own thread, so calls from the timer
				        // thread are marshalled through Invoke.
				        if (webBrowser1.InvokeRequired)
				        {
				            SetNotificationTextCallback d = new SetNotificationTextCallback(SetNotificationText);
				            webBrowser1.Invoke(d, new object[] { txt });
				        }
				        else
				        {
				            SetNotificationText(txt);
				        }
				    }
	    		}
	    	}
	    	else
	    		this.Invoke((MethodInvoker)delegate { taskbarNotifier.Text = "No new messages."; });

	    	this.Invoke((MethodInvoker)delegate {
	    	if(alertIcon)
		    	taskbarNotifier.Icon = redState;
	    	else
		    	taskbarNotifier.Icon = greenState;
	    	});
	    }
	    
	    /// <summary>
	    /// Fits a 300x250 window into the bottom-right of the primary work area; a 1920x1040 work
	    /// area at the origin gives a top-left corner of (1620, 790).
	    /// </summary>
	    private void ShowNotificationWindow()
	    {
	    	Size size = new Size(300,250);
	    	ClientSize = size;
	    	Rectangle rect = new Rectangle(Screen.PrimaryScreen.WorkingArea.Right-size.Width,
				    	  Screen.PrimaryScreen.WorkingArea.Bottom-size.Height,
				    	  size.Width,
				    	  size.Height);
	    	DesktopBounds = rect;
	    	
	    	PerformLayout();
	    	Visible = true;
	    	// The form starts minimized, so it has to be restored to Normal to appear.
	    	WindowState = FormWindowState.Normal;
	    	this.SendToBack();
    	  	this.BringToFront();
    	  	
	    }
	   
	    private void PollURL(object sender, ElapsedEventArgs e)
	    {	
	    	// The config check comes before the pause check, so pausing stops agent downloads but
	    	// not configuration refreshes.
	    	if(lastConfigCheck.AddSeconds(configCheckInterval) < DateTime.Now)
	    	{
	    		GetConfigFromServer();
	    	}
	    	
    	  	if (enablePolling == false)
	        	return;
	        	
	        foreach(KeyValuePair<string, Agent> agentPair in activeAgents)
	        {
	        	if(agentPair.Value.subscribed == true)
	        	{
		        	if(agentPair.Value.lastCheckTime.AddSeconds(agentPair.Value.refreshInterval) < DateTime.Now)
		        	{	        	
		        		// Stamped before the download, so a failing agent waits a full
		        		// refreshInterval before retrying.
		        		agentPair.Value.lastCheckTime = DateTime.Now;
			        	string checkPath = agentPair.Value.agentPath + "/AUDIO/" + agentPair.Value.agentName + ".md5";
			        	// The download blocks this pool thread while the timer keeps firing, so
			        	// PollURL calls can overlap.
			        	CheckMD5s(agentPair.Value, checkPath);
	        		}
	    		}
	    	}
	    }
	    
	    private void CheckMD5s(Agent a, string checkPath)
	    {
	        WebRequest req = null;
	        WebResponse resp = null;
    		System.IO.StreamReader sr = null;
	        try
	        {
		        req = WebRequest.Create(checkPath);
		        resp = req.GetResponse();
		        sr = new System.IO.StreamReader(resp.GetResponseStream());
		        
		        SortedList tmpItems = new SortedList();
		        SortedList tmpNewItems = new SortedList();
		        while(!sr.EndOfStream)
		        {
			        string line = sr.ReadLine();
			        // A line with no space gives -1 and Substring throws. The catch logs to the
			        // console, and items is not replaced.
			        int spaceIdx = line.IndexOf(' ');
			        string modStr = line.Substring(0, spaceIdx);
			        string md5Str = line.Substring(spaceIdx+1);
			        
			        lock(a)
			        if(md5Str != sNoSoundMD5Hash)
			        {
		        		if(!a.items.Contains(md5Str) && !a.newItems.Contains(md5Str))
		        		{
		        			a.newItems[md5Str] = true;
		        			alertNotification = true;
		        			showNotificationWindow = true;
		        		}
		        		tmpItems[md5Str] = modStr;
		        		// Copies the existing flag, so read state survives the rebuild.
		        		tmpNewItems[md5Str] = a.newItems[md5Str];
		        	}
		        }
				lock(a)
				{
				// Both tables are replaced together under the lock, so readers that lock the agent
				// never see them out of step.
				a.items = tmpItems;
				a.newItems = tmpNewItems;
				}

				// Save MD5 values to the settings
				string configValue = "";
				foreach(string md5 in a.items.Keys)
				{
					configValue += md5 + ",";
				}
				if(configValue.Length > 0)
				{
					// Drops the trailing comma: "h1,h2," becomes "h1,h2". An empty list leaves the
					// previous MD5_ setting in place.
					configValue = configValue.Substring(0, configValue.Length-1);
					configSettings["MD5_"+a.agentName] = configValue;
				}
	        }
	        catch(Exception e)
	        {
		        Console.WriteLine("Exception: "+e.Message);
		        Console.WriteLine("Path: "+checkPath);
		        Console.WriteLine(e.StackTrace);
	        }
	        finally
	        {
		        if(sr != null) {
		          sr.Close();
		          sr.Dispose();
		        }
		        if(resp != null) { resp.Close(); }
		        if(req != null) { req.Abort(); }
		        // Force garbage collection!
		        System.GC.Collect();
	        }
	    }

	    /// <summary>
	    /// Counts every new item across agents, which can exceed the entries GetNotificationText
	    /// lists, since it shows at most one per agent.
	    /// </summary>
	    private int NewMessageCount 
	    {
	    	get
	    	{
		        int newMsgs = 0;
		        foreach(Agent agent in activeAgents.Values)
		        {
			        lock(agent)
			        foreach(String md5 in agent.items.Keys)
			        {
				        if((bool)agent.newItems[md5] == true)
					        newMsgs += 1;
			        }
		        }
		        return newMsgs;
        	}
	    }
	    
	    private void taskbarAudioMenuItem_Clicked(object sender, EventArgs e)
	    {
	    	alertNotification = false;
	    	ToolStripMenuItem source = (ToolStripMenuItem)sender;

	    	// Tag holds the agent name and the full audio URL.
	    	KeyValuePair<string, string> props = (KeyValuePair<string,string>)source.Tag;
	    	if(activeAgents.ContainsKey(props.Key) == true)
	    	{
		    	Agent a = activeAgents[props.Key];
		    	lock(a)
		    	foreach(string md5 in a.items.Keys)
		    	{
		    		// Marks read the first item, in hash order, whose file name occurs in the URL.
		    		if(props.Value.Contains((string)a.items[md5]))
		    		{
		    			a.newItems[md5] = false;
		    			break;
		    		}	
		    	}
	    	}
	    	// Clearing alertNotification above stops the blinking and the popup even while other
	    	// messages remain new.
	    	axWindowsMediaPlayer1.launchURL(props.Value);
	    }

	    private void taskbarContextMenu_ItemClicked(object sender, ToolStripItemClickedEventArgs args)
	    {
	    	if(args.ClickedItem.Text == "Pause")
	    		enablePolling = false;
			else if(args.ClickedItem.Text == "Unpause")
				enablePolling = true;
	    	else if(args.ClickedItem.Text == "Configure...")
	    	{
		    	ConfigForm configForm = new ConfigForm();
		    	configForm.Show();
	    	}
	    	else if(args.ClickedItem.Text == "Exit")
	    	{
		    	// Set before Close so OnClosing saves settings instead of hiding the form.
		    	exitRequested = true;
		    	this.Close();
	    	}
	    }

		private void taskbarContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Rebuilt on each opening with Configure, Pause or Unpause, Archives and Exit.
			// Archives lists "Message 1..n" per subscribed agent in hash order, with unread
			// messages in bold.
			taskbarContextMenu.Items.Clear();
			taskbarContextMenu.Items.Add(new ToolStripMenuItem("Configure..."));
			taskbarContextMenu.Items.Add(new ToolStripMenuItem(enablePolling == false ? "Unpause" : "Pause"));
			ToolStripMenuItem archivesMenu = new ToolStripMenuItem("Archives");

      	    foreach(Agent agent in activeAgents.Values)
	        {
		        if(agent.subscribed == false)
		        	continue;
		        	
				ToolStripMenuItem agentMenu = new ToolStripMenuItem(agent.ToString());
				archivesMenu.DropDownItems.Add(agentMenu);
				
				int msgIdx = 1;
		        lock(agent)
		        foreach(string md5 in agent.items.Keys)
		        {
					ToolStripMenuItem msgItem = new ToolStripMenuItem("Message "+msgIdx++);
					msgItem.Click += new EventHandler(taskbarAudioMenuItem_Clicked);
					KeyValuePair<string, string> props = new KeyValuePair<string, string>(agent.agentName, agent.agentPath+"/AUDIO/"+agent.items[md5]);
					msgItem.Tag = props;
					if((bool)agent.newItems[md5] == true)
						msgItem.Font = new Font(msgItem.Font, FontStyle.Bold);
					agentMenu.DropDownItems.Add(msgItem);
		        }
			}

			// Reached only when no agent is subscribed; a subscribed agent with no items still
			// adds an empty submenu.
			if(archivesMenu.DropDownItems.Count==0)
			{
		        ToolStripMenuItem emptyItem = new ToolStripMenuItem("No subscriptions...");
		        emptyItem.Enabled = false;
		        archivesMenu.DropDownItems.Add(emptyItem);
			}
            taskbarContextMenu.Items.Add(archivesMenu);
			taskbarContextMenu.Items.Add(new ToolStripMenuItem("Exit"));
			
		}
	}
    
    
}
