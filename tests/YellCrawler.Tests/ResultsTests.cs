/*
 * Runs a search from the main window's own controls and checks the results list: a drop-down of
 * 50-result pages, numbering that continues across pages, shortened text while the results are
 * locked, and columns that follow their check boxes. ExportTests reuses Searched.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace YellCrawler.Tests
{
	[Collection("stand")]
	public class ResultsTests
	{
		public ResultsTests(Stand stand)
		{
		}

		// The main window after sign-in, with a search run from its Search button.
		public static SearchForm Searched(string keyword, string place)
		{
			SearchForm form = new SearchForm();
			foreach(string box in new string[] { "checkBoxAddress", "checkBoxEmail", "checkBoxPhone", "checkBoxWeb" })
			{
				Stand.Get<CheckBox>(form, box).Checked = true;
			}
			Stand.Set(form, "loadCommpleted", true);
			Stand.Get<TextBox>(form, "textBoxSearch").Text = keyword;
			Stand.Get<RadioButton>(form, "radioButtonSpecific").Checked = true;
			Stand.Get<TextBox>(form, "textBoxSpecific").Text = place;
			Stand.Call(form, typeof(SearchForm), "buttonStart_Click", null, EventArgs.Empty);
			// The form is never shown and has no message loop, so its timer never ticks here.
			// After the crawl stops, one tick is run by hand.
			Stand.Wait(Stand.Get<SearchManager>(form, "manager"), SearchManager.State.STOPPED);
			Stand.Call(form, typeof(SearchForm), "timerUpdateUI_Tick", null, EventArgs.Empty);
			return form;
		}

		static string Row(ListViewItem item)
		{
			string[] cells = new string[item.SubItems.Count];
			for(int i = 0; i < cells.Length; i++)
			{
				cells[i] = item.SubItems[i].Text;
			}
			return string.Join("|", cells);
		}

		[Fact]
		public void ResultsComeInPagesOf50CountedAcrossPagesAndHalvedWhileLocked()
		{
			using(SearchForm form = Searched("widgets", "Testville"))
			{
				ComboBox pages = Stand.Get<ComboBox>(form, "comboBoxSelectResults");
				ListView list = Stand.Get<ListView>(form, "listViewResults");
				Assert.Equal(new object[] { "1-50", "51-100" }, new System.Collections.ArrayList(pages.Items).ToArray());
				Assert.Equal(50, list.Items.Count);
				// The second page holds results 51 to 60. While locked, each text keeps its first
				// half, rounded down: a 15-character name gives 7, a 23-character address 11, and
				// a 12-character phone 6.
				pages.SelectedIndex = 1;
				Assert.Equal(10, list.Items.Count);
				// "Widget Works 50", "50 Mill Lane, Testville", "0100 000 050", no website or email.
				Assert.Equal("51|Widget |50 Mill Lan|0100 0||", Row(list.Items[0]));
				Assert.True(Stand.Get<Button>(form, "buttonUnlock").Enabled);
			}
		}

		[Fact]
		public void TheColumnBoxesRemoveAndAddTheirColumnsAndTheRowsFollow()
		{
			using(SearchForm form = Searched("garden centres", "Leeds"))
			{
				ListView list = Stand.Get<ListView>(form, "listViewResults");
				Stand.Get<CheckBox>(form, "checkBoxAddress").Checked = false;
				Stand.Get<CheckBox>(form, "checkBoxWeb").Checked = false;
				Assert.Equal("Id|Name|Phone number|Email", Headers(list));
				// The locked row halves each text: 18 characters of name give 9, and the
				// 12-character phone gives 6.
				Assert.Equal("1|Acme Gard|0113 4|", Row(list.Items[0]));
				// The boxes are turned back on in the opposite order, yet the columns must return
				// to their fixed places.
				Stand.Get<CheckBox>(form, "checkBoxWeb").Checked = true;
				Stand.Get<CheckBox>(form, "checkBoxAddress").Checked = true;
				Assert.Equal("Id|Name|Address|Phone number|Website|Email", Headers(list));
				Assert.Equal("1|Acme Gard|12 High St|0113 4|http://www.acm|", Row(list.Items[0]));
			}
		}

		static string Headers(ListView list)
		{
			string[] names = new string[list.Columns.Count];
			for(int i = 0; i < names.Length; i++)
			{
				names[i] = list.Columns[i].Text;
			}
			return string.Join("|", names);
		}
	}
}
