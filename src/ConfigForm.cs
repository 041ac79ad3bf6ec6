/*
 * Lets the user pick which agents to subscribe to and whether the program starts with Windows. On
 * load it fills a checklist from the shared Notification.activeAgents and
 * Notification.configSettings. Apply writes the choices to three places: the per-user
 * isolated-storage app.settings file, the shared settings and Agent objects, and the current
 * user's Run registry key.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace AstStatusMonitor
{
  public class ConfigForm : System.Windows.Forms.Form
  {
      private System.ComponentModel.IContainer components;
	  private System.Windows.Forms.Button button1;
	  private System.Windows.Forms.Button button2;
	  private System.Windows.Forms.CheckedListBox agentChecklist;
	  private System.Windows.Forms.Label label1;
	  private System.Windows.Forms.CheckBox autoStart;

	  protected override void Dispose( bool disposing )
	  {
	    if( disposing && components != null ) 
	    {
		  components.Dispose();
		 }
		  base.Dispose( disposing );
	  }

  	   private void InitializeComponent() {
   		this.button1 = new System.Windows.Forms.Button();
   		this.button2 = new System.Windows.Forms.Button();
   		this.agentChecklist = new System.Windows.Forms.CheckedListBox();
   		this.label1 = new System.Windows.Forms.Label();
   		this.autoStart = new System.Windows.Forms.CheckBox();
   		this.SuspendLayout();
   		// 
   		// button1
   		// 
   		this.button1.Location = new System.Drawing.Point(418, 256);
   		this.button1.Name = "button1";
   		this.button1.Size = new System.Drawing.Size(75, 23);
   		this.button1.TabIndex = 8;
   		this.button1.Text = "Apply";
   		this.button1.UseVisualStyleBackColor = true;
   		this.button1.Click += new System.EventHandler(this.button1_Click);
   		// 
   		// button2
   		// 
   		this.button2.Location = new System.Drawing.Point(337, 256);
   		this.button2.Name = "button2";
   		this.button2.Size = new System.Drawing.Size(75, 23);
   		this.button2.TabIndex = 9;
   		this.button2.Text = "Close";
   		this.button2.UseVisualStyleBackColor = true;
   		this.button2.Click += new System.EventHandler(this.button2_Click);
   		// 
   		// agentChecklist
   		// 
   		this.agentChecklist.CheckOnClick = true;
   		this.agentChecklist.FormattingEnabled = true;
   		this.agentChecklist.Location = new System.Drawing.Point(12, 57);
   		this.agentChecklist.Name = "agentChecklist";
   		this.agentChecklist.Size = new System.Drawing.Size(481, 184);
   		this.agentChecklist.TabIndex = 10;
   		// 
   		// label1
   		// 
   		this.label1.AutoSize = true;
   		this.label1.Location = new System.Drawing.Point(12, 30);
   		this.label1.Name = "label1";
   		this.label1.Size = new System.Drawing.Size(73, 13);
   		this.label1.TabIndex = 11;
   		this.label1.Text = "Subscriptions:";
   		// 
   		// autoStart
   		// 
   		this.autoStart.AutoSize = true;
   		this.autoStart.Checked = true;
   		this.autoStart.CheckState = System.Windows.Forms.CheckState.Checked;
   		this.autoStart.Location = new System.Drawing.Point(12, 256);
   		this.autoStart.Name = "autoStart";
   		this.autoStart.Size = new System.Drawing.Size(158, 17);
   		this.autoStart.TabIndex = 12;
   		this.autoStart.Text = "Launch at Windows Startup";
   		this.autoStart.UseVisualStyleBackColor = true;
   		// 
   		// ConfigForm
   		// 
   		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
   		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
   		this.ClientSize = new System.Drawing.Size(505, 295);
   		this.Controls.Add(this.autoStart);
   		this.Controls.Add(this.label1);
   		this.Controls.Add(this.agentChecklist);
   		this.Controls.Add(this.button2);
   		this.Controls.Add(this.button1);
   		this.Name = "ConfigForm";
   		this.Text = "Configure Parameters - v1.5";
   		this.Load += new System.EventHandler(this.ConfigForm_Load);
   		this.ResumeLayout(false);
   		this.PerformLayout();
   	}

    public ConfigForm()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Rewrites app.settings with only the AutoStart line and one Agent_&lt;name&gt; line per
    /// listed agent. Other keys, such as MD5_ lists, stay in configSettings and return to the file
    /// when Notification saves on exit.
    /// </summary>
    private void button1_Click(object sender, EventArgs e)
    {
	    // Save new configuration options!
		System.IO.IsolatedStorage.IsolatedStorageFile isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForAssembly();
        System.IO.IsolatedStorage.IsolatedStorageFileStream dataFile = new System.IO.IsolatedStorage.IsolatedStorageFileStream("app.settings", System.IO.FileMode.Truncate, isoStore);
		System.IO.StreamWriter sw = new System.IO.StreamWriter(dataFile);
	    sw.WriteLine("AutoStart="+(autoStart.Checked ? "1" : "0"));
	    bool val = false;
	    
	    // Store new information locally
	    Notification.configSettings["AutoStart"] = (autoStart.Checked ? "1" : "0");
	    
	    // Enable autostart if requested!
	    Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
	    // With "1" the Run value points at this executable. Otherwise the value is deleted, and
	    // the exception raised when it is already absent is ignored.
	    if(Notification.configSettings["AutoStart"] == "1")
	    {
		    regKey.SetValue("ZALTEZA_StatusMon", Application.ExecutablePath);
	    }
	    else
	    {
		    try
		    {
		    	regKey.DeleteValue("ZALTEZA_StatusMon");
		    }
		    catch(Exception)
		    {
		    }
	    }
	    regKey.Close();
	    
	    for(int idx = 0; idx < agentChecklist.Items.Count; idx++)
	    {
		    val = agentChecklist.GetItemChecked(idx);
		    // The checklist items are the Agent objects themselves, so the cast recovers the name
		    // that keys both the subscribed flag and the Agent_<name> setting.
		    Agent a = (Agent)agentChecklist.Items[idx];
		    Notification.activeAgents[a.agentName].subscribed = val;
		    string key = "Agent_"+a.agentName;
		    sw.WriteLine(key+"="+(val ? "1" : "0"));
	    	Notification.configSettings[key] =(val ? "1" : "0");
	    
	    }
	    sw.Close();
    }
    private void button2_Click(object sender, EventArgs e)
    {
	    this.Close();
    }
    
    private void ConfigForm_Load(object sender, EventArgs e)
    {
    	string val = "";
	    foreach(Agent a in Notification.activeAgents.Values)
	    {
	    	val ="";
	    	bool chk = a.subscribed;
		    // A box is checked if the agent is already subscribed or a saved "1" exists; a saved
		    // "0" does not uncheck an agent that is already subscribed.
		    if(true == Notification.configSettings.TryGetValue("Agent_"+a.agentName, out val) 
		    	&& val == "1")
		    	chk = true;
	    	agentChecklist.Items.Add(a, chk);
	    }
	    
	    // The designer starts the box checked, so it stays checked when no AutoStart setting
	    // exists.
	    if(true == Notification.configSettings.TryGetValue("AutoStart", out val))
		    	autoStart.Checked = (val == "1");
	    
    }
  }
}
