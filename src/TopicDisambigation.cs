/*
 * Shows each TopicInfo in availableTopics as a check box, ticked as its search flag says, and on
 * OK writes each box's state back into that entry's flag. The list must be filled before the form
 * loads. Cancel changes no flag.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace YellCrawler
{
	/// <summary>
	/// Topic dialog. SearchManager fills availableTopics with the directory's topics for a
	/// keyword; OK marks the checked ones to be searched.
	/// </summary>
	public class TopicDisambigation : System.Windows.Forms.Form
	{
		public class TopicInfo
		{
			public string	name;
			public bool		search;
			public TopicInfo(string _name,bool _search)
			{
				name = _name;
				search = _search;
			}
		}

		public ArrayList availableTopics = new ArrayList();

		private Label labelTopics;
		private CheckedListBox checkedListBoxTopics;
		private Button buttonOK;
		private Button buttonCancel;

		public TopicDisambigation()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelTopics = new System.Windows.Forms.Label();
			this.checkedListBoxTopics = new System.Windows.Forms.CheckedListBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelTopics
			// 
			this.labelTopics.Location = new System.Drawing.Point(8, 8);
			this.labelTopics.Name = "labelTopics";
			this.labelTopics.Size = new System.Drawing.Size(272, 32);
			this.labelTopics.TabIndex = 3;
			this.labelTopics.Text = "Your search matches several topics. Check the topics to search:";
			// 
			// checkedListBoxTopics
			// 
			this.checkedListBoxTopics.CheckOnClick = true;
			this.checkedListBoxTopics.Location = new System.Drawing.Point(8, 40);
			this.checkedListBoxTopics.Name = "checkedListBoxTopics";
			this.checkedListBoxTopics.Size = new System.Drawing.Size(272, 184);
			this.checkedListBoxTopics.TabIndex = 0;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOK.Location = new System.Drawing.Point(120, 232);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 1;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(205, 232);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";
			// 
			// TopicDisambigation
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Gold;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(288, 266);
			this.Controls.Add(this.labelTopics);
			this.Controls.Add(this.checkedListBoxTopics);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TopicDisambigation";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Choose topics";
			this.Load += new System.EventHandler(this.TopicDisambigation_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void TopicDisambigation_Load(object sender, System.EventArgs e)
		{
			foreach(TopicInfo topic in availableTopics)
			{
				checkedListBoxTopics.Items.Add(topic.name, topic.search);
			}
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// Item i matches entry i because Load added the entries in list order.
			for(int i = 0; i < availableTopics.Count; i++)
			{
				((TopicInfo)availableTopics[i]).search = checkedListBoxTopics.GetItemChecked(i);
			}
		}
	}
}
