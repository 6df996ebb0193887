/*
 * Runs a Windows Forms search window. It logs the user in against an account server, passes search
 * terms and a location to a SearchManager, and shows the manager's results in a list view one page
 * of 50 at a time. A 500 ms timer polls the manager for status, result count and state, grows the
 * page list, refreshes the shown page and enables Search or Stop. After each search the results
 * are locked: every displayed field is cut to its first half and saving is refused until a paid
 * unlock request succeeds, and the price depends on the location kind. The four result checkboxes
 * decide which list columns exist and which fields the Excel, Access, CSV and text exports fill.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.XPath;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web;
using YellEntry = YellCrawler.YellCrawler.YellEntry;

namespace YellCrawler
{
	public class SearchForm : System.Windows.Forms.Form
	{
		private MainMenu mainMenu;
		private MenuItem menuItemFile;
		private MenuItem menuItemFileSave;
		private MenuItem menuItemFileExit;
		/// <summary>
		/// Stays false until the load handler has ticked the four result checkboxes. This makes
		/// their handlers skip column edits during start-up, while the designer has already added
		/// every column.
		/// </summary>
		private bool loadCommpleted = false;
		private SearchManager manager = new SearchManager();
		private RadioButton radioButtonUK;
		private RadioButton radioButtonCountry;
		private RadioButton radioButtonCounty;
		private RadioButton radioButtonSpecific;
		private Label label2;
		private Label label1;
		private Label label3;
		private GroupBox groupBox2;
		private GroupBox groupBoxSO;
		private GroupBox groupBox1;
		private ColumnHeader columnHeaderId;
		private ColumnHeader columnHeaderName;
		private ColumnHeader columnHeaderAddress;
		private ColumnHeader columnHeaderWeb;
		private ColumnHeader columnHeaderEmail;
		private ColumnHeader columnHeaderPhone;
		private GroupBox groupBox3;
		private CheckBox checkBoxAddress;
		private CheckBox checkBoxPhone;
		private CheckBox checkBoxWeb;
		private CheckBox checkBoxEmail;
		/// <summary>
		/// Window that is given focus whenever this form is entered; null means focus is left
		/// alone.
		/// </summary>
		private Form focusTarget = null;
		private ListView listViewResults;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// True from each new search until an unlock succeeds; while set, row building halves each
		/// field and the Save menu refuses to export.
		/// </summary>
		private bool resultsLocked = false;
		/// <summary>
		/// Set together with password only after the server returned a parsable balance, so a null
		/// user after the login loop means the dialog was closed without a successful check.
		/// </summary>
		private string user = null;
		private string password = null;
		/// <summary>
		/// Account credit in pence, read at login and on refresh and lowered locally after a
		/// successful unlock; the timer formats it into the credit label.
		/// </summary>
		private int balance = 0;
		private MenuItem menuItemSep;
		private Label labelStatus;
		private Button buttonStart;
		private Button buttonStop;
		private TextBox textBoxSpecific;
		private ComboBox comboBoxCounty;
		private ComboBox comboBoxCountry;
		private TextBox textBoxSearch;
		private TextBox textBoxFirm;
		private ComboBox comboBoxSelectResults;
		private Label label4;
		private Timer timerUpdateUI;
		private SaveFileDialog saveFileDialog;
		private Label labelCredit;
		private Button buttonUnlock;
		private Button buttonAddMoney;
		private Button buttonRefreshBalance;
		private Label label5;
		private Label label6;
		private Label label7;
		private Label label8;
		private Label label9;

		public SearchForm()
		{
			InitializeComponent();
			listViewResults.FullRowSelect = true;
			listViewResults.GridLines = true;
			manager.owner = this;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.groupBoxSO = new System.Windows.Forms.GroupBox();
			this.label6 = new System.Windows.Forms.Label();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.checkBoxAddress = new System.Windows.Forms.CheckBox();
			this.checkBoxPhone = new System.Windows.Forms.CheckBox();
			this.checkBoxWeb = new System.Windows.Forms.CheckBox();
			this.checkBoxEmail = new System.Windows.Forms.CheckBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.buttonAddMoney = new System.Windows.Forms.Button();
			this.labelCredit = new System.Windows.Forms.Label();
			this.radioButtonSpecific = new System.Windows.Forms.RadioButton();
			this.radioButtonCounty = new System.Windows.Forms.RadioButton();
			this.radioButtonCountry = new System.Windows.Forms.RadioButton();
			this.radioButtonUK = new System.Windows.Forms.RadioButton();
			this.textBoxSearch = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.textBoxSpecific = new System.Windows.Forms.TextBox();
			this.comboBoxCounty = new System.Windows.Forms.ComboBox();
			this.comboBoxCountry = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.textBoxFirm = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItemFile = new System.Windows.Forms.MenuItem();
			this.menuItemFileSave = new System.Windows.Forms.MenuItem();
			this.menuItemSep = new System.Windows.Forms.MenuItem();
			this.menuItemFileExit = new System.Windows.Forms.MenuItem();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label4 = new System.Windows.Forms.Label();
			this.comboBoxSelectResults = new System.Windows.Forms.ComboBox();
			this.labelStatus = new System.Windows.Forms.Label();
			this.listViewResults = new System.Windows.Forms.ListView();
			this.columnHeaderId = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderAddress = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderPhone = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderWeb = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderEmail = new System.Windows.Forms.ColumnHeader();
			this.buttonStart = new System.Windows.Forms.Button();
			this.buttonStop = new System.Windows.Forms.Button();
			this.timerUpdateUI = new System.Windows.Forms.Timer(this.components);
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.buttonUnlock = new System.Windows.Forms.Button();
			this.buttonRefreshBalance = new System.Windows.Forms.Button();
			this.groupBoxSO.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBoxSO
			// 
			this.groupBoxSO.Controls.Add(this.label6);
			this.groupBoxSO.Controls.Add(this.groupBox3);
			this.groupBoxSO.Controls.Add(this.groupBox1);
			this.groupBoxSO.Controls.Add(this.radioButtonSpecific);
			this.groupBoxSO.Controls.Add(this.radioButtonCounty);
			this.groupBoxSO.Controls.Add(this.radioButtonCountry);
			this.groupBoxSO.Controls.Add(this.radioButtonUK);
			this.groupBoxSO.Controls.Add(this.textBoxSearch);
			this.groupBoxSO.Controls.Add(this.label2);
			this.groupBoxSO.Controls.Add(this.textBoxSpecific);
			this.groupBoxSO.Controls.Add(this.comboBoxCounty);
			this.groupBoxSO.Controls.Add(this.comboBoxCountry);
			this.groupBoxSO.Controls.Add(this.label1);
			this.groupBoxSO.Controls.Add(this.label3);
			this.groupBoxSO.Controls.Add(this.textBoxFirm);
			this.groupBoxSO.Controls.Add(this.label5);
			this.groupBoxSO.Controls.Add(this.label7);
			this.groupBoxSO.Controls.Add(this.label8);
			this.groupBoxSO.Controls.Add(this.label9);
			this.groupBoxSO.ForeColor = System.Drawing.Color.SaddleBrown;
			this.groupBoxSO.Location = new System.Drawing.Point(8, 8);
			this.groupBoxSO.Name = "groupBoxSO";
			this.groupBoxSO.Size = new System.Drawing.Size(688, 264);
			this.groupBoxSO.TabIndex = 0;
			this.groupBoxSO.TabStop = false;
			this.groupBoxSO.Text = "Search options";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(600, 44);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(40, 16);
			this.label6.TabIndex = 11;
			this.label6.Text = "£10.00";
			// 
			// groupBox3
			// 
			this.groupBox3.BackColor = System.Drawing.Color.Gold;
			this.groupBox3.Controls.Add(this.checkBoxAddress);
			this.groupBox3.Controls.Add(this.checkBoxPhone);
			this.groupBox3.Controls.Add(this.checkBoxWeb);
			this.groupBox3.Controls.Add(this.checkBoxEmail);
			this.groupBox3.Location = new System.Drawing.Point(8, 160);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(320, 96);
			this.groupBox3.TabIndex = 10;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Results Required";
			// 
			// checkBoxAddress
			// 
			this.checkBoxAddress.BackColor = System.Drawing.Color.Gold;
			this.checkBoxAddress.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBoxAddress.Location = new System.Drawing.Point(16, 24);
			this.checkBoxAddress.Name = "checkBoxAddress";
			this.checkBoxAddress.Size = new System.Drawing.Size(104, 16);
			this.checkBoxAddress.TabIndex = 0;
			this.checkBoxAddress.Text = "Address";
			this.checkBoxAddress.CheckedChanged += new System.EventHandler(this.checkBoxAddress_CheckedChanged);
			// 
			// checkBoxPhone
			// 
			this.checkBoxPhone.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBoxPhone.Location = new System.Drawing.Point(144, 24);
			this.checkBoxPhone.Name = "checkBoxPhone";
			this.checkBoxPhone.Size = new System.Drawing.Size(104, 16);
			this.checkBoxPhone.TabIndex = 0;
			this.checkBoxPhone.Text = "Phone Number";
			this.checkBoxPhone.CheckedChanged += new System.EventHandler(this.checkBoxPhone_CheckedChanged);
			// 
			// checkBoxWeb
			// 
			this.checkBoxWeb.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBoxWeb.Location = new System.Drawing.Point(16, 64);
			this.checkBoxWeb.Name = "checkBoxWeb";
			this.checkBoxWeb.Size = new System.Drawing.Size(104, 16);
			this.checkBoxWeb.TabIndex = 0;
			this.checkBoxWeb.Text = "Web Site";
			this.checkBoxWeb.CheckedChanged += new System.EventHandler(this.checkBoxWeb_CheckedChanged);
			// 
			// checkBoxEmail
			// 
			this.checkBoxEmail.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBoxEmail.Location = new System.Drawing.Point(144, 64);
			this.checkBoxEmail.Name = "checkBoxEmail";
			this.checkBoxEmail.Size = new System.Drawing.Size(104, 16);
			this.checkBoxEmail.TabIndex = 0;
			this.checkBoxEmail.Text = "Email";
			this.checkBoxEmail.CheckedChanged += new System.EventHandler(this.checkBoxEmail_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.buttonAddMoney);
			this.groupBox1.Controls.Add(this.labelCredit);
			this.groupBox1.Location = new System.Drawing.Point(344, 160);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(336, 96);
			this.groupBox1.TabIndex = 9;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Funds";
			// 
			// buttonAddMoney
			// 
			this.buttonAddMoney.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonAddMoney.Location = new System.Drawing.Point(44, 56);
			this.buttonAddMoney.Name = "buttonAddMoney";
			this.buttonAddMoney.Size = new System.Drawing.Size(248, 23);
			this.buttonAddMoney.TabIndex = 0;
			this.buttonAddMoney.Text = "Add Funds";
			this.buttonAddMoney.Click += new System.EventHandler(this.buttonAddMoney_Click);
			// 
			// labelCredit
			// 
			this.labelCredit.Enabled = false;
			this.labelCredit.Location = new System.Drawing.Point(94, 24);
			this.labelCredit.Name = "labelCredit";
			this.labelCredit.Size = new System.Drawing.Size(186, 16);
			this.labelCredit.TabIndex = 4;
			this.labelCredit.Text = "Current Balance - £ 10.00";
			// 
			// radioButtonSpecific
			// 
			this.radioButtonSpecific.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.radioButtonSpecific.Location = new System.Drawing.Point(352, 118);
			this.radioButtonSpecific.Name = "radioButtonSpecific";
			this.radioButtonSpecific.Size = new System.Drawing.Size(64, 24);
			this.radioButtonSpecific.TabIndex = 5;
			this.radioButtonSpecific.Text = "Specific";
			this.radioButtonSpecific.CheckedChanged += new System.EventHandler(this.radioButtonSpecific_CheckedChanged);
			// 
			// radioButtonCounty
			// 
			this.radioButtonCounty.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.radioButtonCounty.Location = new System.Drawing.Point(352, 92);
			this.radioButtonCounty.Name = "radioButtonCounty";
			this.radioButtonCounty.Size = new System.Drawing.Size(64, 24);
			this.radioButtonCounty.TabIndex = 4;
			this.radioButtonCounty.Text = "County";
			this.radioButtonCounty.CheckedChanged += new System.EventHandler(this.radioButtonCounty_CheckedChanged);
			// 
			// radioButtonCountry
			// 
			this.radioButtonCountry.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.radioButtonCountry.Location = new System.Drawing.Point(352, 66);
			this.radioButtonCountry.Name = "radioButtonCountry";
			this.radioButtonCountry.Size = new System.Drawing.Size(64, 24);
			this.radioButtonCountry.TabIndex = 3;
			this.radioButtonCountry.Text = "Country";
			this.radioButtonCountry.CheckedChanged += new System.EventHandler(this.radioButtonCountry_CheckedChanged);
			// 
			// radioButtonUK
			// 
			this.radioButtonUK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.radioButtonUK.Location = new System.Drawing.Point(352, 40);
			this.radioButtonUK.Name = "radioButtonUK";
			this.radioButtonUK.TabIndex = 2;
			this.radioButtonUK.Text = "United Kingdom";
			// 
			// textBoxSearch
			// 
			this.textBoxSearch.AutoSize = false;
			this.textBoxSearch.Location = new System.Drawing.Point(8, 32);
			this.textBoxSearch.Name = "textBoxSearch";
			this.textBoxSearch.Size = new System.Drawing.Size(121, 21);
			this.textBoxSearch.TabIndex = 0;
			this.textBoxSearch.Text = "";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(32, 16);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(64, 16);
			this.label2.TabIndex = 7;
			this.label2.Text = "Search for:";
			// 
			// textBoxSpecific
			// 
			this.textBoxSpecific.AutoSize = false;
			this.textBoxSpecific.Enabled = false;
			this.textBoxSpecific.Location = new System.Drawing.Point(464, 118);
			this.textBoxSpecific.Name = "textBoxSpecific";
			this.textBoxSpecific.Size = new System.Drawing.Size(121, 21);
			this.textBoxSpecific.TabIndex = 8;
			this.textBoxSpecific.Text = "";
			// 
			// comboBoxCounty
			// 
			this.comboBoxCounty.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxCounty.Enabled = false;
			this.comboBoxCounty.Location = new System.Drawing.Point(464, 92);
			this.comboBoxCounty.Name = "comboBoxCounty";
			this.comboBoxCounty.Size = new System.Drawing.Size(121, 21);
			this.comboBoxCounty.TabIndex = 7;
			// 
			// comboBoxCountry
			// 
			this.comboBoxCountry.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxCountry.Enabled = false;
			this.comboBoxCountry.Location = new System.Drawing.Point(464, 66);
			this.comboBoxCountry.Name = "comboBoxCountry";
			this.comboBoxCountry.Size = new System.Drawing.Size(121, 21);
			this.comboBoxCountry.TabIndex = 6;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(192, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 16);
			this.label1.TabIndex = 7;
			this.label1.Text = "And/or Firm:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(336, 16);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(72, 16);
			this.label3.TabIndex = 7;
			this.label3.Text = "Located in:";
			// 
			// textBoxFirm
			// 
			this.textBoxFirm.AutoSize = false;
			this.textBoxFirm.Location = new System.Drawing.Point(160, 32);
			this.textBoxFirm.Name = "textBoxFirm";
			this.textBoxFirm.Size = new System.Drawing.Size(121, 21);
			this.textBoxFirm.TabIndex = 1;
			this.textBoxFirm.Text = "";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(19, 56);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(109, 16);
			this.label5.TabIndex = 7;
			this.label5.Text = "i.e. garden centre";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(600, 70);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(40, 16);
			this.label7.TabIndex = 11;
			this.label7.Text = "£5.00";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(600, 96);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(40, 16);
			this.label8.TabIndex = 11;
			this.label8.Text = "£2.00";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(600, 123);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(40, 16);
			this.label9.TabIndex = 11;
			this.label9.Text = "£0.50";
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuItemFile});
			// 
			// menuItemFile
			// 
			this.menuItemFile.Index = 0;
			this.menuItemFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						  this.menuItemFileSave,
																						  this.menuItemSep,
																						  this.menuItemFileExit});
			this.menuItemFile.Text = "&File";
			// 
			// menuItemFileSave
			// 
			this.menuItemFileSave.Index = 0;
			this.menuItemFileSave.Text = "S&ave As...";
			this.menuItemFileSave.Click += new System.EventHandler(this.menuItemFileSave_Click);
			// 
			// menuItemSep
			// 
			this.menuItemSep.Index = 1;
			this.menuItemSep.Text = "-";
			// 
			// menuItemFileExit
			// 
			this.menuItemFileExit.Index = 2;
			this.menuItemFileExit.Text = "E&xit";
			this.menuItemFileExit.Click += new System.EventHandler(this.menuItemFileExit_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.comboBoxSelectResults);
			this.groupBox2.Controls.Add(this.labelStatus);
			this.groupBox2.Controls.Add(this.listViewResults);
			this.groupBox2.ForeColor = System.Drawing.Color.SaddleBrown;
			this.groupBox2.Location = new System.Drawing.Point(8, 280);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(688, 304);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Search results";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(336, 19);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 3;
			this.label4.Text = "Displaying results:";
			// 
			// comboBoxSelectResults
			// 
			this.comboBoxSelectResults.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSelectResults.Location = new System.Drawing.Point(440, 16);
			this.comboBoxSelectResults.Name = "comboBoxSelectResults";
			this.comboBoxSelectResults.Size = new System.Drawing.Size(136, 21);
			this.comboBoxSelectResults.TabIndex = 2;
			this.comboBoxSelectResults.SelectedIndexChanged += new System.EventHandler(this.comboBoxSelectResults_SelectedIndexChanged);
			// 
			// labelStatus
			// 
			this.labelStatus.Location = new System.Drawing.Point(48, 19);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(176, 16);
			this.labelStatus.TabIndex = 1;
			this.labelStatus.Text = "Status: Idle";
			// 
			// listViewResults
			// 
			this.listViewResults.AllowColumnReorder = true;
			this.listViewResults.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							  this.columnHeaderId,
																							  this.columnHeaderName,
																							  this.columnHeaderAddress,
																							  this.columnHeaderPhone,
																							  this.columnHeaderWeb,
																							  this.columnHeaderEmail});
			this.listViewResults.ForeColor = System.Drawing.Color.Black;
			this.listViewResults.Location = new System.Drawing.Point(16, 48);
			this.listViewResults.Name = "listViewResults";
			this.listViewResults.Size = new System.Drawing.Size(656, 248);
			this.listViewResults.TabIndex = 0;
			this.listViewResults.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderId
			// 
			this.columnHeaderId.Text = "Id";
			this.columnHeaderId.Width = 35;
			// 
			// columnHeaderName
			// 
			this.columnHeaderName.Text = "Name";
			this.columnHeaderName.Width = 111;
			// 
			// columnHeaderAddress
			// 
			this.columnHeaderAddress.Text = "Address";
			this.columnHeaderAddress.Width = 110;
			// 
			// columnHeaderPhone
			// 
			this.columnHeaderPhone.Text = "Phone number";
			this.columnHeaderPhone.Width = 81;
			// 
			// columnHeaderWeb
			// 
			this.columnHeaderWeb.Text = "Website";
			this.columnHeaderWeb.Width = 140;
			// 
			// columnHeaderEmail
			// 
			this.columnHeaderEmail.Text = "Email";
			this.columnHeaderEmail.Width = 127;
			// 
			// buttonStart
			// 
			this.buttonStart.BackColor = System.Drawing.Color.Khaki;
			this.buttonStart.Cursor = System.Windows.Forms.Cursors.Default;
			this.buttonStart.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonStart.ForeColor = System.Drawing.Color.SaddleBrown;
			this.buttonStart.Location = new System.Drawing.Point(480, 592);
			this.buttonStart.Name = "buttonStart";
			this.buttonStart.TabIndex = 2;
			this.buttonStart.Text = "Search";
			this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
			// 
			// buttonStop
			// 
			this.buttonStop.BackColor = System.Drawing.Color.Khaki;
			this.buttonStop.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonStop.ForeColor = System.Drawing.Color.SaddleBrown;
			this.buttonStop.Location = new System.Drawing.Point(576, 592);
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.TabIndex = 3;
			this.buttonStop.Text = "Stop";
			this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
			// 
			// timerUpdateUI
			// 
			this.timerUpdateUI.Enabled = true;
			this.timerUpdateUI.Interval = 500;
			this.timerUpdateUI.Tick += new System.EventHandler(this.timerUpdateUI_Tick);
			// 
			// saveFileDialog
			// 
			this.saveFileDialog.Filter = "Excel Workbok (*.xls)|*.xls|Access database (*.mdb)|*.mdb|Comma Separated Values " +
				"(*.csv)|*.csv|Plain Text (*.txt)|*.txt";
			// 
			// buttonUnlock
			// 
			this.buttonUnlock.BackColor = System.Drawing.Color.Khaki;
			this.buttonUnlock.Enabled = false;
			this.buttonUnlock.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonUnlock.ForeColor = System.Drawing.Color.SaddleBrown;
			this.buttonUnlock.Location = new System.Drawing.Point(200, 592);
			this.buttonUnlock.Name = "buttonUnlock";
			this.buttonUnlock.Size = new System.Drawing.Size(104, 23);
			this.buttonUnlock.TabIndex = 5;
			this.buttonUnlock.Text = "Unlock Results";
			this.buttonUnlock.Click += new System.EventHandler(this.buttonUnlock_Click);
			// 
			// buttonRefreshBalance
			// 
			this.buttonRefreshBalance.BackColor = System.Drawing.Color.Khaki;
			this.buttonRefreshBalance.Cursor = System.Windows.Forms.Cursors.Default;
			this.buttonRefreshBalance.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonRefreshBalance.ForeColor = System.Drawing.Color.SaddleBrown;
			this.buttonRefreshBalance.Location = new System.Drawing.Point(344, 592);
			this.buttonRefreshBalance.Name = "buttonRefreshBalance";
			this.buttonRefreshBalance.Size = new System.Drawing.Size(112, 23);
			this.buttonRefreshBalance.TabIndex = 2;
			this.buttonRefreshBalance.Text = "Refresh Balance";
			this.buttonRefreshBalance.Click += new System.EventHandler(this.buttonRefreshBalance_Click);
			// 
			// SearchForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Gold;
			this.ClientSize = new System.Drawing.Size(704, 626);
			this.Controls.Add(this.buttonUnlock);
			this.Controls.Add(this.buttonStop);
			this.Controls.Add(this.buttonStart);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBoxSO);
			this.Controls.Add(this.buttonRefreshBalance);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.Menu = this.mainMenu;
			this.Name = "SearchForm";
			this.Text = "PritaTix";
			this.Load += new System.EventHandler(this.SearchForm_Load);
			this.Enter += new System.EventHandler(this.SearchForm_Enter);
			this.groupBoxSO.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			Application.Run(new SearchForm());
		}

		private void SearchForm_Load(object sender, System.EventArgs e)
		{
			// Authenticate
			Login login = new Login();
			string credit = null;
			// Shows the login dialog again after each failed check, until a check succeeds or the
			// dialog closes with anything other than OK. GetCurrentBalance returns an empty string
			// when the request fails, so Int32.Parse throws and the failure message is shown, as
			// it is for any body that is not a whole number.
			while(DialogResult.OK == login.ShowDialog(this))
			{
				credit = GetCurrentBalance(login.textBoxUsername.Text, login.textBoxPassword.Text);
				try
				{
					balance = Int32.Parse(credit);
				}
				catch(System.Exception)
				{
					MessageBox.Show(this, "We are sorry but we could not authenticate you at this time. If you don't have an account go to www.pritatix.example and created one for free.", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
					continue;
				}
				user = login.textBoxUsername.Text;
				password = login.textBoxPassword.Text;
				break;
			}
			
			if(null == user)
			{
				// ExitThread ends the message loop; Exit would close the form while it loads,
				// which Mono's Form does not survive.
				Application.ExitThread();
			}

			// The handlers fired here do nothing yet because loadCommpleted is still false, which
			// keeps the designer-built columns as they are; flipping the flag first would make
			// them insert columns that are already present.
			checkBoxAddress.Checked = true;
			checkBoxEmail.Checked = true;
			checkBoxPhone.Checked = true;
			checkBoxWeb.Checked = true;

			radioButtonUK.Checked = true;
			loadCommpleted = true;

			// Load country and city lists
			XPathDocument doc = null;
			XPathNodeIterator nodeIterator = null; 
			XPathNavigator nav = null;
			try
			{
				string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
				// config.xml is looked up next to the running assembly; its directory is the part
				// of the assembly path before the last separator.
				doc = new XPathDocument(path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar))+Path.DirectorySeparatorChar+"config.xml");
				nav = doc.CreateNavigator();
				// Countries come from the name attributes of the country elements, and the county
				// query below gathers the counties of all countries into one flat list. Setting
				// SelectedIndex to 0 on an empty list throws, so a file without entries also ends
				// in the error message and exit.
				nodeIterator = nav.Select("/uk/country/@name");

				while(nodeIterator.MoveNext())
				{
					comboBoxCountry.Items.Add(nodeIterator.Current.Value);
				}
				comboBoxCountry.SelectedIndex = 0;
				
				nodeIterator = nav.Select("/uk/country/county/@name");
				while(nodeIterator.MoveNext())
				{
					comboBoxCounty.Items.Add(nodeIterator.Current.Value);
				}
				comboBoxCounty.SelectedIndex = 0;
			}
			catch(System.Exception)
			{	
				MessageBox.Show(this, "Unable to load configuration file config.xml. Please make sure you have properly installed the software", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Application.ExitThread();
			}
		}


		/// <summary>
		/// Address sits right after Name, so it is inserted at Name's index plus one. Removal
		/// passes the header object itself, so no index is needed.
		/// </summary>
		private void checkBoxAddress_CheckedChanged(object sender, System.EventArgs e)
		{
			if(loadCommpleted)
			{
				if(checkBoxAddress.Checked)
				{
					listViewResults.Columns.Insert(columnHeaderName.Index+1, columnHeaderAddress);
				}
				else
				{
					listViewResults.Columns.Remove(columnHeaderAddress);
				}
				// The rows are built again to follow the columns.
				comboBoxSelectResults_SelectedIndexChanged(null, null);
			}
		}

		/// <summary>
		/// Phone goes after Name and, if shown, Address: with Name at index 1 and Address shown, it
		/// is inserted at 3. The index is worked out before the load check but only used after it.
		/// </summary>
		private void checkBoxPhone_CheckedChanged(object sender, System.EventArgs e)
		{
			int index = columnHeaderName.Index+1;
			if(checkBoxAddress.Checked)
			{
				index++;
			}
			if(loadCommpleted)
			{
				if(checkBoxPhone.Checked)
				{
					listViewResults.Columns.Insert(index, columnHeaderPhone);
				}
				else
				{
					listViewResults.Columns.Remove(columnHeaderPhone);
				}
				comboBoxSelectResults_SelectedIndexChanged(null, null);
			}
		}

		/// <summary>
		/// Website goes after Name, Address and Phone, counting only the shown ones: with Name at
		/// 1, Address hidden and Phone shown, it is inserted at 3.
		/// </summary>
		private void checkBoxWeb_CheckedChanged(object sender, System.EventArgs e)
		{
			int index = columnHeaderName.Index+1;
			if(checkBoxAddress.Checked)
			{
				index++;
			}
			if(checkBoxPhone.Checked)
			{
				index++;
			}
			if(loadCommpleted)
			{
				if(checkBoxWeb.Checked)
				{
					listViewResults.Columns.Insert(index, columnHeaderWeb);
				}
				else
				{
					listViewResults.Columns.Remove(columnHeaderWeb);
				}
				comboBoxSelectResults_SelectedIndexChanged(null, null);
			}
		}

		/// <summary>
		/// Email goes last among the optional columns: with Name at 1 and all three others shown,
		/// it is inserted at 5. This order must match the order in which row building adds
		/// subitems, since a list view matches subitems to columns by position.
		/// </summary>
		private void checkBoxEmail_CheckedChanged(object sender, System.EventArgs e)
		{
			int index = columnHeaderName.Index+1;
			if(checkBoxAddress.Checked)
			{
				index++;
			}
			if(checkBoxPhone.Checked)
			{
				index++;
			}
			if(checkBoxWeb.Checked)
			{
				index++;
			}
			if(loadCommpleted)
			{
				if(checkBoxEmail.Checked)
				{
					listViewResults.Columns.Insert(index, columnHeaderEmail);
				}
				else
				{
					listViewResults.Columns.Remove(columnHeaderEmail);
				}
				comboBoxSelectResults_SelectedIndexChanged(null, null);
			}
		}

		/// <summary>
		/// The thread count passed to the manager is fixed at 1. A search needs a search term or a
		/// firm name, plus a typed location when Specific is chosen; existing rows trigger a
		/// confirmation because the new search replaces them.
		/// </summary>
		private void buttonStart_Click(object sender, System.EventArgs e)
		{
			// Check params
			SearchManager.Location loc;
			string locName = string.Empty;
			int threads = 1;
			if(string.Empty == textBoxSearch.Text && string.Empty == textBoxFirm.Text)
			{
				MessageBox.Show(this, "You must choose a search term.", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if(radioButtonSpecific.Checked && string.Empty == textBoxSpecific.Text)
			{
				MessageBox.Show(this, "You must enter a location to search.", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			if(0 != listViewResults.Items.Count)
			{
				if(DialogResult.No == MessageBox.Show(this, "All you previous results will be lost. Are you sure you want to continue?", "PritaTix", MessageBoxButtons.YesNo, MessageBoxIcon.Information))
				{
					return;
				}
			}
			// Start search
			if(radioButtonUK.Checked)
			{
				loc = SearchManager.Location.UK;
			}
			else
			{
				if(radioButtonCountry.Checked)
				{
					loc = SearchManager.Location.COUNTRY;
					locName = comboBoxCountry.Text;
				}
				else
				{
					if(radioButtonCounty.Checked)
					{
						loc = SearchManager.Location.COUNTY;
						locName = comboBoxCounty.Text;
					}
					else
					{
						loc = SearchManager.Location.SPECIFIC;
						locName = textBoxSpecific.Text;
					}
				}
			}
			// UK searches pass an empty location name; the other kinds pass the chosen country or
			// county text or the typed place. After starting, the list and page choices are
			// emptied so the timer rebuilds them from the new result count, and the results stay
			// locked until an unlock succeeds.
			manager.Start(textBoxSearch.Text, textBoxFirm.Text, loc, locName, threads);

			// Clear data
			listViewResults.Items.Clear();
			comboBoxSelectResults.Items.Clear();
			resultsLocked = true;
			buttonUnlock.Enabled = true;
		}

		private void buttonStop_Click(object sender, System.EventArgs e)
		{
			manager.Stop();
		}

		private void radioButtonCountry_CheckedChanged(object sender, System.EventArgs e)
		{
			comboBoxCountry.Enabled = radioButtonCountry.Checked;
		}

		private void radioButtonCounty_CheckedChanged(object sender, System.EventArgs e)
		{
			comboBoxCounty.Enabled = radioButtonCounty.Checked;
		}

		private void radioButtonSpecific_CheckedChanged(object sender, System.EventArgs e)
		{
			textBoxSpecific.Enabled = radioButtonSpecific.Checked;
		}

		/// <summary>
		/// Runs every 500 ms on the UI thread, so it can touch controls directly.
		/// </summary>
		private void timerUpdateUI_Tick(object sender, System.EventArgs e)
		{
			labelStatus.Text = manager.ToString();
			// balance holds pence. For example, 1005 shows as "£ 10.05": 1005/100 gives the pounds
			// and 1005%100 gives the pence, always shown with two digits.
			labelCredit.Text = "Current Balance - £ " + (balance/100).ToString() + "." + (balance%100).ToString("00");

			// Keeps one page entry per 50 results and adds only the missing ones. For example, 120
			// results give (120-1)/50+1 = 3 entries: "1-50", "51-100" and "101-150". The last
			// label shows the full range even when that page is only partly filled.
			if(0 < manager.ResultCount)
			{
				// A single entry that is not "1-50" is the "No results" placeholder, removed once
				// the first result arrives.
				if((1 == comboBoxSelectResults.Items.Count) && ("1-50" != comboBoxSelectResults.Items[0].ToString()))
				{
					comboBoxSelectResults.Items.Clear();
				}
				for(int i = comboBoxSelectResults.Items.Count; i < (manager.ResultCount -1)/50 +1; i++)
				{
					comboBoxSelectResults.Items.Add(i*50+1 +"-"+(i+1)*50);
				}
			}
			else
			{
				if(0 == comboBoxSelectResults.Items.Count)
				{
					comboBoxSelectResults.Items.Add("No results");
				}
			}

			// Select first result option
			if(-1 == comboBoxSelectResults.SelectedIndex)
			{
				comboBoxSelectResults.SelectedIndex = 0;
			}

			// Rebuilds the shown page while it holds fewer rows than are available and is not yet
			// full. For page 0 showing 30 rows with 45 results, 0+30 < 45, so it refreshes; page 2
			// showing 20 rows with 120 results gives 100+20 = 120, so it is left alone.
			if((comboBoxSelectResults.SelectedIndex * 50 + listViewResults.Items.Count < manager.ResultCount) && (50 != listViewResults.Items.Count))
			{
				comboBoxSelectResults_SelectedIndexChanged(null, null);
			}

			// Search is enabled only in the STOPPED state and Stop only in RUNNING; any other
			// state disables both.
			buttonStart.Enabled = (manager.CurrentState == SearchManager.State.STOPPED);
			buttonStop.Enabled = (manager.CurrentState == SearchManager.State.RUNNING);
		}

		/// <summary>
		/// Builds the rows for the chosen page. firstItem is the page index times 50, and count is
		/// the smaller of 50 and the remaining results: page 2 with 120 results gives firstItem
		/// 100, count 20 and Ids 101 to 120. While locked each field keeps Length/2 characters, so
		/// a 13-character name shows its first 6. Subitems follow the column order Name, Address,
		/// Phone, Website, Email and skip unchecked fields. Other handlers call this with null
		/// arguments to redraw; when count is 0 the list keeps its current rows.
		/// </summary>
		private void comboBoxSelectResults_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int i = 0;
			int firstItem = comboBoxSelectResults.SelectedIndex*50;
			int count = Math.Min(50, manager.ResultCount-firstItem);
			int resizeFactor = resultsLocked?2:1;
			YellEntry[] res = new YellEntry[count];
			ListViewItem[] lItem = new ListViewItem[count];
			manager.GetResults(res, firstItem, count);
			foreach(YellEntry y in res)
			{
				lItem[i] = new ListViewItem((firstItem +i+1).ToString());
				lItem[i].SubItems.Add(y.Name.Substring(0, y.Name.Length/resizeFactor));
				if(checkBoxAddress.Checked)
				{
					lItem[i].SubItems.Add(y.Address.Substring(0, y.Address.Length/resizeFactor));
				}
				if(checkBoxPhone.Checked)
				{
					lItem[i].SubItems.Add(y.Phone.Substring(0, y.Phone.Length/resizeFactor));
				}
				if(checkBoxWeb.Checked)
				{
					lItem[i].SubItems.Add(y.Url.Substring(0, y.Url.Length/resizeFactor));
				}
				if(checkBoxEmail.Checked)
				{
					lItem[i].SubItems.Add(y.Email.Substring(0, y.Email.Length/resizeFactor));
				}
				i++;
			}
			if(count != 0)
			{
				listViewResults.Items.Clear();
				listViewResults.Items.AddRange(lItem);
			}
		}

		/// <summary>
		/// Whenever this form is entered, focus is passed on to the stored target, if any.
		/// </summary>
		private void SearchForm_Enter(object sender, System.EventArgs e)
		{
			if(null != focusTarget)
			{
				focusTarget.Focus();
			}
		}

		/// <summary>
		/// Storing a target also focuses it at once; storing null just clears it.
		/// </summary>
		public Form FocusTarget
		{
			set
			{
				focusTarget = value;
				// Set the focus in the new target
				if(null != focusTarget)
				{
					focusTarget.Focus();
				}
			}
		}

		#region MainMenu
		/// <summary>
		/// Exports are allowed only after unlocking. FilterIndex is one-based and follows the
		/// dialog filter order: 1 Excel, 2 Access, 3 CSV, 4 text. Any other index keeps success
		/// false and shows the error message, as does a false result from an export.
		/// </summary>
		private void menuItemFileSave_Click(object sender, System.EventArgs e)
		{
			bool success = false;
			if(resultsLocked)
			{
				MessageBox.Show(this, "You must unlock the results before beeing able to save them", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				if(DialogResult.OK == saveFileDialog.ShowDialog(this))
				{
					switch(saveFileDialog.FilterIndex)
					{
						case 1:
						{	// Excel
							success = SaveToExcel(saveFileDialog.FileName);
						}break;
						case 2:
						{	// Access
							success = SaveToAccess(saveFileDialog.FileName);
						}break;
						case 3:
						{	// CSV
							success = SaveToCSV(saveFileDialog.FileName);
						}break;
						case 4:
						{	// TXT
							success = SaveToTxt(saveFileDialog.FileName);
						}break;
						default:
							break;
					}
					if(success)
					{
						MessageBox.Show(this, "The data was successfully saved", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					else
					{
						MessageBox.Show(this, "An error occured while saving your data", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
		}

		private void menuItemFileExit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}
		#endregion

		/// <summary>
		/// Copies template.xls from the program directory over the chosen file, then writes through
		/// the Jet OLE DB provider into the template's results sheet. HDR=Yes makes the provider
		/// read the sheet's first row as column names. The first insert adds a row with an empty Id
		/// and single spaces in the text fields before the data rows.
		/// </summary>
		private bool SaveToExcel(string path)
		{	// Save to excel
			string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path + ";Extended Properties=\"Excel 8.0;HDR=Yes;IMEX=2\"";
			StringBuilder sbSql = new StringBuilder("INSERT INTO results (Id, Name, Address, Phone, Website, Email) VALUES (");
			int resultCount = manager.ResultCount;
			int sbOriginalLength = sbSql.Length;
			int iter = 1;
			string programPath;
			string templatePath;
			int pos;
			OleDbConnection connection = null;
			YellEntry []res = new YellEntry[resultCount];
			try
			{
				programPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
				pos = programPath.LastIndexOf(Path.DirectorySeparatorChar);
				templatePath = programPath.Substring(0, pos+1) + "template.xls";
				File.Copy(templatePath, path, true);
				manager.GetResults(res, 0, resultCount);
				connection = new OleDbConnection(connectionString);
				OleDbCommand cmd = new OleDbCommand();
				connection.Open();
				cmd.Connection = connection;
				sbSql.Length = sbOriginalLength;
				sbSql.Append("'', ' ',' ', ' ', ' ', ' ')");
				cmd.CommandText = sbSql.ToString();
				cmd.ExecuteNonQuery();

				sbSql.Length = sbOriginalLength;
				// OLE DB matches ? placeholders by position, so the parameter names are not used
				// and the adds must follow the column list order. Parameters are cleared per entry
				// so one command serves every row. Ids count from 1, unchecked fields are written
				// as empty strings and single quotes are removed. A failing row ends the whole
				// export with false.
				sbSql.Append("?, ?, ?, ?, ?, ?)");
				cmd.CommandText = sbSql.ToString();
				foreach(YellEntry y in res)
				{
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@Id", iter++);
					cmd.Parameters.AddWithValue("@Name", y.Name.Replace("'", ""));
					cmd.Parameters.AddWithValue("@Address", checkBoxAddress.Checked ? y.Address.Replace("'", "") : "");
					cmd.Parameters.AddWithValue("@Phone", checkBoxPhone.Checked ? y.Phone.Replace("'", "") : "");
					cmd.Parameters.AddWithValue("@Website", checkBoxWeb.Checked ? y.Url.Replace("'", "") : "");
					cmd.Parameters.AddWithValue("@Email", checkBoxEmail.Checked ? y.Email.Replace("'", "") : "");
					cmd.ExecuteNonQuery();
				}
				connection.Close();
			}
			catch(System.Exception e)
			{
				// The copied file stays in place after a failure. The exception text is shown
				// before the caller's own error message.
				if(null != connection && ConnectionState.Open == connection.State)
				{
					connection.Close();
				}
				MessageBox.Show(e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Follows the Excel export's flow with template.mdb and no extra first row, except that a
		/// row the database rejects is skipped and the remaining rows are still written.
		/// </summary>
		private bool SaveToAccess(string path)
		{	// Save to Access
			string programPath;
			string templatePath;
			int pos;
			string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path;
			StringBuilder sbSql = new StringBuilder("INSERT INTO results (Id, Name, Address, Phone, Website, Email) VALUES (");
			int resultCount = manager.ResultCount;
			int sbOriginalLength = sbSql.Length;
			int iter = 1;
			OleDbConnection connection = null;
			YellEntry []res = new YellEntry[resultCount];
			try
			{
				programPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
				pos = programPath.LastIndexOf(Path.DirectorySeparatorChar);
				templatePath = programPath.Substring(0, pos+1) + "template.mdb";
				File.Copy(templatePath, path, true);
				manager.GetResults(res, 0, resultCount);
				connection = new OleDbConnection(connectionString);
				OleDbCommand cmd = new OleDbCommand();
				connection.Open();
				cmd.Connection = connection;
				sbSql.Length = sbOriginalLength;
				sbSql.Append("?, ?, ?, ?, ?, ?)");
				cmd.CommandText = sbSql.ToString();
				foreach(YellEntry y in res)
				{
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@Id", iter++);
					cmd.Parameters.AddWithValue("@Name", y.Name.Replace("'", ""));
					cmd.Parameters.AddWithValue("@Address", checkBoxAddress.Checked ? y.Address.Replace("'", "") : "");
					cmd.Parameters.AddWithValue("@Phone", checkBoxPhone.Checked ? y.Phone.Replace("'", "") : "");
					cmd.Parameters.AddWithValue("@Website", checkBoxWeb.Checked ? y.Url.Replace("'", "") : "");
					cmd.Parameters.AddWithValue("@Email", checkBoxEmail.Checked ? y.Email.Replace("'", "") : "");
					try
					{
						cmd.ExecuteNonQuery();
					}
					catch(Exception)
					{
						// skip this entry
					}
				}
				connection.Close();
			}
			catch(System.Exception e)
			{
				if(null != connection && ConnectionState.Open == connection.State)
				{
					connection.Close();
				}
				MessageBox.Show(e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes one line per entry, with the Id bare and five quoted fields. With all optional
		/// fields unchecked, entry 3 named Big "Top" Ltd becomes 3,"Big ""Top"" Ltd","","","","".
		/// Results are fetched before the try block, so only errors raised while writing turn into
		/// false.
		/// </summary>
		private bool SaveToCSV(string path)
		{	// Save to CSV
			int resultCount = manager.ResultCount;
			int iter = 1;
			StringBuilder sb = new StringBuilder();
			YellEntry []res = new YellEntry[resultCount];
			manager.GetResults(res, 0, resultCount);
			try
			{
				using(StreamWriter sw = new StreamWriter(path))
				{
					foreach(YellEntry y in res)
					{
						sb.Length = 0;
						sb.Append(iter++);
						// Every field is written even when unchecked, left empty, so each line keeps
						// the same column positions. A quote inside a field is doubled.
						sb.Append(",\"");
						sb.Append(y.Name.Replace("\"", "\"\""));
						sb.Append("\",\"");
						if(checkBoxAddress.Checked)
						{
							sb.Append(y.Address.Replace("\"", "\"\""));
						}
						sb.Append("\",\"");
						if(checkBoxPhone.Checked)
						{
							sb.Append(y.Phone.Replace("\"", "\"\""));
						}
						sb.Append("\",\"");
						if(checkBoxWeb.Checked)
						{
							sb.Append(y.Url.Replace("\"", "\"\""));
						}
						sb.Append("\",\"");
						if(checkBoxEmail.Checked)
						{
							sb.Append(y.Email.Replace("\"", "\"\""));
						}
						sb.Append("\"");
						sw.WriteLine(sb.ToString());
					}
				}
			}
			catch(System.Exception)
			{
				// The file could not be written, e.g. it is open in another program.
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes a block per entry: the number on its own line, then one label-tab-value line for
		/// Name and for each checked field. Unchecked fields are left out rather than emptied, and
		/// the closing "\r\n" plus WriteLine leave a blank line between blocks.
		/// </summary>
		private bool SaveToTxt(string path)
		{	// Save to Txt
			int resultCount = manager.ResultCount;
			int iter = 1;
			StringBuilder sb = new StringBuilder();
			YellEntry []res = new YellEntry[resultCount];
			manager.GetResults(res, 0, resultCount);
			try
			{
				using(StreamWriter sw = new StreamWriter(path))
				{
					foreach(YellEntry y in res)
					{
						sb.Length = 0;
						sb.Append(iter++);
						sb.Append("\r\nName:\t");
						sb.Append(y.Name);
						if(checkBoxAddress.Checked)
						{
							sb.Append("\r\nAddress:\t");
							sb.Append(y.Address);
						}
						if(checkBoxPhone.Checked)
						{
							sb.Append("\r\nPhone:\t");
							sb.Append(y.Phone);
						}
						if(checkBoxWeb.Checked)
						{
							sb.Append("\r\nWebsite:\t");
							sb.Append(y.Url);
						}
						if(checkBoxEmail.Checked)
						{
							sb.Append("\r\nEmail:\t");
							sb.Append(y.Email);
						}
						sb.Append("\r\n");
						sw.WriteLine(sb.ToString());
					}
				}
			}
			catch(System.Exception)
			{
				// The file could not be written, e.g. it is open in another program.
				return false;
			}
			return true;
		}

		/// <summary>
		/// The price follows the location kind reported by the manager and matches the price labels
		/// placed beside the location options. The pence string is what is sent and deducted; the
		/// pounds string is only shown.
		/// </summary>
		private void buttonUnlock_Click(object sender, EventArgs e)
		{
			string unlockPrice = string.Empty;
			string unlockPENCE = string.Empty;

			switch(manager.LocationType)
			{
				case SearchManager.Location.UK:
					unlockPENCE = "1000";
					unlockPrice = "10.00";
					break;
				case SearchManager.Location.COUNTRY:
					unlockPENCE = "500";
					unlockPrice = "5.00";
					break;
				case SearchManager.Location.COUNTY:
					unlockPENCE = "200";
					unlockPrice = "2.00";
					break;
				case SearchManager.Location.SPECIFIC:
					unlockPENCE = "50";
					unlockPrice = "0.50";
					break;
			}
			
			if(DialogResult.Yes == MessageBox.Show(this, "£" + unlockPrice + " will be deducted from your account. Do you want to continue?", "PritaTix", MessageBoxButtons.YesNo, MessageBoxIcon.Information))
			{
				// On success the page is rebuilt with full-length fields and the balance is
				// lowered locally by the same pence sent. The button stays disabled until the next
				// search enables it again. Any other outcome, network failure included, is
				// reported as insufficient funds.
				if(UnlockWebAuthenticate(unlockPENCE, user, password))
				{
					resultsLocked = false;
					balance -= Int32.Parse(unlockPENCE);
					comboBoxSelectResults_SelectedIndexChanged(null, null);
					buttonUnlock.Enabled = false;
				}
				else
				{
					MessageBox.Show(this, "You have insufficient funds in your account. Use the 'Add money to your account' button.", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}


		/// <summary>
		/// Posts the user, password and amount in pence as a form-encoded body to the save page
		/// under the AccountServer app setting. Only a trimmed response body of exactly "Success"
		/// returns true; any exception leaves the result empty, so it returns false.
		/// </summary>
		private static bool UnlockWebAuthenticate(string penceString, string username, string password)
		{
			// Create the parameters to be posted
			string parameters = "usr=" + Uri.EscapeDataString(username) + "&pwd=" + Uri.EscapeDataString(password) + "&amount=" + Uri.EscapeDataString(penceString);
			string result = string.Empty;
			HttpWebRequest request = null;
			HttpWebResponse response = null;
			StreamWriter requestWriter = null;
			StreamReader responseReader = null;
			try 
			{
				// Create the request to be sent for authentication
				request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["AccountServer"] + "/site/save.php");
				request.Method = "POST";
				request.AllowWriteStreamBuffering=false; 

				request.ContentType = "application/x-www-form-urlencoded";
				//Instruct the server not to request for a continue, sothat once
				//the headers are sent to the server, it sends a response that it is
				//expecting data
				request.ServicePoint.Expect100Continue = false;
				// With write buffering off, the body length must be set before the request stream
				// is opened. EscapeDataString leaves only ASCII characters, so the character count
				// equals the number of bytes written.
				request.ContentLength = parameters.Length;
				requestWriter = new StreamWriter(request.GetRequestStream());
				requestWriter.Write(parameters);
				requestWriter.Close();

				// Send the request
				response = (HttpWebResponse)request.GetResponse();

				// Read the response
				responseReader = new StreamReader(response.GetResponseStream());
				result = responseReader.ReadToEnd();
				responseReader.Close();
				result = result.Trim();
			}
			catch(System.Exception)
			{
				// do nothing, just an error
			}
			finally
			{
				if(null != response)
				{
					response.Close();
				}
			}
			return ("Success" == result);
		}

		/// <summary>
		/// Posts the user and password to the balance page and returns the trimmed response body,
		/// which callers parse as whole pence. On any failure it returns an empty string, which the
		/// callers' Int32.Parse rejects.
		/// </summary>
		private static string GetCurrentBalance(string username, string password)
		{
			// Create the parameters to be posted
			string parameters = "usr=" + Uri.EscapeDataString(username) + "&pwd=" + Uri.EscapeDataString(password);
			string result = string.Empty;
			HttpWebRequest request = null;
			HttpWebResponse response = null;
			StreamWriter requestWriter = null;
			StreamReader responseReader = null;
			try 
			{
				// Create the request to be sent for authentication
				request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["AccountServer"] + "/site/balance.php");
				request.Method = "POST";
				request.AllowWriteStreamBuffering=false; 
				request.ContentType = "application/x-www-form-urlencoded";
				request.ServicePoint.Expect100Continue = false;
				request.ContentLength = parameters.Length;
				requestWriter = new StreamWriter(request.GetRequestStream());
				requestWriter.Write(parameters);
				requestWriter.Close();

				// Send the request
				response = (HttpWebResponse)request.GetResponse();

				// Read the response
				responseReader = new StreamReader(response.GetResponseStream());
				result = responseReader.ReadToEnd();
				responseReader.Close();
				result = result.Trim();
			}
			catch(System.Exception)
			{
				// do nothing, just an error
			}
			finally
			{
				if(null != response)
				{
					response.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// Opens the account page in a browser so funds can be added outside the program; the new
		/// amount appears only after Refresh Balance reads it back.
		/// </summary>
		private void buttonAddMoney_Click(object sender, EventArgs e)
		{
			Process.Start("iexplore.exe", "http://www.pritatix.example/myaccount.php");
		}

		/// <summary>
		/// On failure the old balance is kept. A new value reaches the credit label on the next
		/// timer tick.
		/// </summary>
		private void buttonRefreshBalance_Click(object sender, EventArgs e)
		{
			// update balance balance.php
			string credit = GetCurrentBalance(user, password);
			try
			{
				balance = Int32.Parse(credit);
			}
			catch(System.Exception)
			{
				MessageBox.Show(this, "We are sorry but we could not retrieve your balance at this time. Please try again.", "PritaTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
	}
}
