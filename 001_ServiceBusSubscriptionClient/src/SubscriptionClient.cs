/*
 * Windows Forms window that connects an Amqp component to a broker, opens one receiving link and
 * logs the traffic. Clicking Connect copies the form's fields onto the component, then connects,
 * creates a session and adds a receiver link to that session, in that order, and locks the
 * connection fields. Each of the component's log, status, disconnect and incoming-message events
 * appends one line to tLog.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using nsoftware.LorviRex;

namespace ServiceBusSubscriptionClient
{
	public class SubscriptionClient : System.Windows.Forms.Form
	{
        private System.Windows.Forms.GroupBox gLog;
		private System.Windows.Forms.TextBox tLog;
		private System.Windows.Forms.GroupBox gConnection;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox tReceiver;
		private System.Windows.Forms.Button bConnect;
		private System.Windows.Forms.TextBox tTarget;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.TextBox tSessionName;
		private System.Windows.Forms.CheckBox cSSL;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox tPassword;
		private System.Windows.Forms.TextBox tUser;
		private System.Windows.Forms.TextBox tHost;
		private System.Windows.Forms.TextBox tPort;
		private System.Windows.Forms.TextBox tContainerId;
		private nsoftware.LorviRex.Amqp amqp1;
		private System.ComponentModel.IContainer components = null;

		public SubscriptionClient()
		{
			InitializeComponent();
		}

		private void bConnect_Click(object sender, System.EventArgs e)
		{
			// Service Bus necessary settings
			amqp1.User = tUser.Text;
			amqp1.Password = tPassword.Text;
			// SASL PLAIN authenticates with the User and Password values set just above.
			amqp1.AuthScheme = AmqpAuthSchemes.asSASLPlain;
			amqp1.ContainerId = tContainerId.Text;
			// All settings are applied before Connect so they are in place when the connection
			// opens.
			amqp1.SSLEnabled = cSSL.Checked;

            // Connect to the cloud
            amqp1.Connect(tHost.Text, Convert.ToInt32(tPort.Text));

            // Start Session
            amqp1.CreateSession(tSessionName.Text);

            // Start a Receiver link for the session
            amqp1.CreateReceiverLink(tSessionName.Text, tReceiver.Text, tTarget.Text);

			// Runs only if every call above returned without throwing, and disabling the group
			// stops a second Connect on the same component.
			gConnection.Enabled = false;
		}

		private void amqp1_OnMessageIn(object sender, nsoftware.LorviRex.AmqpMessageInEventArgs e)
		{
			tLog.AppendText("Message received: Id = " + e.MessageId + "\r\n");
		}

		private void amqp1_OnConnectionStatus(object sender, nsoftware.LorviRex.AmqpConnectionStatusEventArgs e)
		{
			tLog.AppendText(e.ConnectionEvent + "\r\n");
		}

		private void amqp1_OnLog(object sender, nsoftware.LorviRex.AmqpLogEventArgs e)
		{
			tLog.AppendText(e.Message + "\r\n");
		}

		private void amqp1_OnDisconnected(object sender, nsoftware.LorviRex.AmqpDisconnectedEventArgs e)
		{
			tLog.AppendText("Disconnected.\r\n");
		}
        
       	/// <summary>
       	/// amqp1 was built with this.components, so disposing the container also disposes the Amqp
       	/// component.
       	/// </summary>
       	protected override void Dispose( bool disposing )
		{
            if ( disposing )
			{
                if (components != null)
				{
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

		/// <summary>
		/// Builds the controls with their default field values and wires both the button and the
		/// Amqp events to the handlers above.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.gLog = new System.Windows.Forms.GroupBox();
            this.tLog = new System.Windows.Forms.TextBox();
            this.gConnection = new System.Windows.Forms.GroupBox();
            this.label12 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.tReceiver = new System.Windows.Forms.TextBox();
            this.bConnect = new System.Windows.Forms.Button();
            this.tTarget = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.tSessionName = new System.Windows.Forms.TextBox();
            this.cSSL = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tPassword = new System.Windows.Forms.TextBox();
            this.tUser = new System.Windows.Forms.TextBox();
            this.tHost = new System.Windows.Forms.TextBox();
            this.tPort = new System.Windows.Forms.TextBox();
            this.tContainerId = new System.Windows.Forms.TextBox();
            this.amqp1 = new nsoftware.LorviRex.Amqp(this.components);
            this.gLog.SuspendLayout();
            this.gConnection.SuspendLayout();
            this.SuspendLayout();
            // 
            // gLog
            // 
            this.gLog.Controls.Add(this.tLog);
            this.gLog.Location = new System.Drawing.Point(12, 175);
            this.gLog.Name = "gLog";
            this.gLog.Size = new System.Drawing.Size(480, 297);
            this.gLog.TabIndex = 19;
            this.gLog.TabStop = false;
            this.gLog.Text = "Log";
            // 
            // tLog
            // 
            this.tLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left))));
            this.tLog.BackColor = System.Drawing.SystemColors.Window;
            this.tLog.ForeColor = System.Drawing.SystemColors.WindowText;
            this.tLog.Location = new System.Drawing.Point(6, 19);
            this.tLog.Multiline = true;
            this.tLog.Name = "tLog";
            this.tLog.Size = new System.Drawing.Size(468, 272);
            this.tLog.TabIndex = 0;
            // 
            // gConnection
            // 
            this.gConnection.Controls.Add(this.label12);
            this.gConnection.Controls.Add(this.label10);
            this.gConnection.Controls.Add(this.tReceiver);
            this.gConnection.Controls.Add(this.bConnect);
            this.gConnection.Controls.Add(this.tTarget);
            this.gConnection.Controls.Add(this.label9);
            this.gConnection.Controls.Add(this.tSessionName);
            this.gConnection.Controls.Add(this.cSSL);
            this.gConnection.Controls.Add(this.label6);
            this.gConnection.Controls.Add(this.label5);
            this.gConnection.Controls.Add(this.label4);
            this.gConnection.Controls.Add(this.label3);
            this.gConnection.Controls.Add(this.label2);
            this.gConnection.Controls.Add(this.tPassword);
            this.gConnection.Controls.Add(this.tUser);
            this.gConnection.Controls.Add(this.tHost);
            this.gConnection.Controls.Add(this.tPort);
            this.gConnection.Controls.Add(this.tContainerId);
            this.gConnection.Location = new System.Drawing.Point(12, 11);
            this.gConnection.Name = "gConnection";
            this.gConnection.Size = new System.Drawing.Size(480, 158);
            this.gConnection.TabIndex = 17;
            this.gConnection.TabStop = false;
            this.gConnection.Text = "Connection";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(35, 75);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(68, 13);
            this.label12.TabIndex = 20;
            this.label12.Text = "Topic Name:";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(19, 101);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(84, 13);
            this.label10.TabIndex = 17;
            this.label10.Text = "Receiver Name:";
            // 
            // tReceiver
            // 
            this.tReceiver.Location = new System.Drawing.Point(116, 98);
            this.tReceiver.Name = "tReceiver";
            this.tReceiver.Size = new System.Drawing.Size(100, 20);
            this.tReceiver.TabIndex = 3;
            this.tReceiver.Text = "MyReceiveLink";
            // 
            // bConnect
            // 
            this.bConnect.Location = new System.Drawing.Point(316, 124);
            this.bConnect.Name = "bConnect";
            this.bConnect.Size = new System.Drawing.Size(158, 24);
            this.bConnect.TabIndex = 12;
            this.bConnect.Text = "&Connect";
            this.bConnect.UseVisualStyleBackColor = true;
            this.bConnect.Click += new System.EventHandler(this.bConnect_Click);
            // 
            // tTarget
            // 
            this.tTarget.Location = new System.Drawing.Point(116, 72);
            this.tTarget.Name = "tTarget";
            this.tTarget.Size = new System.Drawing.Size(100, 20);
            this.tTarget.TabIndex = 2;
            this.tTarget.Text = "AzureTopic";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(25, 49);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(78, 13);
            this.label9.TabIndex = 14;
            this.label9.Text = "Session Name:";
            // 
            // tSessionName
            // 
            this.tSessionName.Location = new System.Drawing.Point(116, 46);
            this.tSessionName.Name = "tSessionName";
            this.tSessionName.Size = new System.Drawing.Size(100, 20);
            this.tSessionName.TabIndex = 1;
            this.tSessionName.Text = "MySession";
            // 
            // cSSL
            // 
            this.cSSL.AutoSize = true;
            this.cSSL.Checked = true;
            this.cSSL.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cSSL.Location = new System.Drawing.Point(116, 129);
            this.cSSL.Name = "cSSL";
            this.cSSL.Size = new System.Drawing.Size(68, 17);
            this.cSSL.TabIndex = 11;
            this.cSSL.Text = "Use SSL";
            this.cSSL.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(245, 101);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(65, 13);
            this.label6.TabIndex = 9;
            this.label6.Text = "Primary Key:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(278, 75);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(32, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "User:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(241, 49);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(69, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Remote Port:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(241, 23);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(67, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Namespace:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(35, 23);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(67, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Container Id:";
            // 
            // tPassword
            // 
            this.tPassword.Location = new System.Drawing.Point(316, 98);
            this.tPassword.Name = "tPassword";
            this.tPassword.Size = new System.Drawing.Size(158, 20);
            this.tPassword.TabIndex = 10;
            this.tPassword.Text = "<your-shared-access-key>";
            // 
            // tUser
            // 
            this.tUser.Location = new System.Drawing.Point(316, 72);
            this.tUser.Name = "tUser";
            this.tUser.Size = new System.Drawing.Size(158, 20);
            this.tUser.TabIndex = 9;
            this.tUser.Text = "RootManageSharedAccessKey";
            // 
            // tHost
            // 
            this.tHost.Location = new System.Drawing.Point(316, 20);
            this.tHost.Name = "tHost";
            this.tHost.Size = new System.Drawing.Size(158, 20);
            this.tHost.TabIndex = 7;
            this.tHost.Text = "mynamespace.servicebus.example";
            // 
            // tPort
            // 
            this.tPort.Location = new System.Drawing.Point(316, 46);
            this.tPort.Name = "tPort";
            this.tPort.Size = new System.Drawing.Size(62, 20);
            this.tPort.TabIndex = 8;
            this.tPort.Text = "5671";
            // 
            // tContainerId
            // 
            this.tContainerId.Location = new System.Drawing.Point(116, 20);
            this.tContainerId.Name = "tContainerId";
            this.tContainerId.Size = new System.Drawing.Size(100, 20);
            this.tContainerId.TabIndex = 0;
            this.tContainerId.Text = "MyContainer";
            // 
            // amqp1
            // 
            this.amqp1.About = "IP*Works! IoT 2016 [Build 7116]";
            this.amqp1.InvokeThrough = this;
            this.amqp1.OnConnectionStatus += new nsoftware.LorviRex.Amqp.OnConnectionStatusHandler(this.amqp1_OnConnectionStatus);
            this.amqp1.OnDisconnected += new nsoftware.LorviRex.Amqp.OnDisconnectedHandler(this.amqp1_OnDisconnected);
            this.amqp1.OnLog += new nsoftware.LorviRex.Amqp.OnLogHandler(this.amqp1_OnLog);
            this.amqp1.OnMessageIn += new nsoftware.LorviRex.Amqp.OnMessageInHandler(this.amqp1_OnMessageIn);
            // 
            // SubscriptionClient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(505, 480);
            this.Controls.Add(this.gLog);
            this.Controls.Add(this.gConnection);
            this.Name = "SubscriptionClient";
            this.Text = "Subscription Client";
            this.gLog.ResumeLayout(false);
            this.gLog.PerformLayout();
            this.gConnection.ResumeLayout(false);
            this.gConnection.PerformLayout();
            this.ResumeLayout(false);

		}
    }
}
