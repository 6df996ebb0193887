/*
 * Works on a window that has already searched for garden centres in Leeds. Unlocking must charge
 * 50 pence only once the account can pay, both on the server and in the window. Saving must be
 * refused while the results are locked. Each format must write both firms. A save to a folder that
 * does not exist must return false after one message.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace YellCrawler.Tests
{
	[Collection("stand")]
	public class ExportTests
	{
		Stand stand;

		public ExportTests(Stand stand)
		{
			this.stand = stand;
		}

		static object Click(SearchForm form, string handler)
		{
			return Stand.Call(form, typeof(SearchForm), handler, null, EventArgs.Empty);
		}

		[Fact]
		public void UnlockChargesThePriceOfTheLocationOnlyWhenTheAccountCanPay()
		{
			using(SearchForm form = ResultsTests.Searched("garden centres", "Leeds"))
			{
				Stand.Set(form, "user", "carol");
				Stand.Set(form, "password", "pw");
				ArrayList texts = Stand.Answer(2);
				Click(form, "buttonUnlock_Click");
				// With 0 pence on the account, two messages are expected, the price question and
				// then the refusal, and the results stay locked.
				Assert.Equal(new object[] { "£0.50 will be deducted from your account. Do you want to continue?", "You have insufficient funds in your account. Use the 'Add money to your account' button." }, texts.ToArray());
				Assert.True(Stand.Get<bool>(form, "resultsLocked"));

				stand.Server.AddPence("carol", 80);
				// The 80 pence go both to the server and to the window's own balance, so 80 − 50
				// leaves 30 in each, as the checks below expect.
				Stand.Set(form, "balance", 80);
				texts = Stand.Answer(1);
				Click(form, "buttonUnlock_Click");
				Assert.Single(texts);
				Assert.False(Stand.Get<bool>(form, "resultsLocked"));
				Assert.False(Stand.Get<Button>(form, "buttonUnlock").Enabled);
				Assert.Equal(30, Stand.Get<int>(form, "balance"));
				Assert.Equal("30", Stand.Call(null, typeof(SearchForm), "GetCurrentBalance", "carol", "pw"));
				Assert.Equal("Acme Garden Centre", Stand.Get<ListView>(form, "listViewResults").Items[0].SubItems[1].Text);
			}
		}

		[Fact]
		public void SaveAsIsRefusedWhileTheResultsAreLocked()
		{
			using(SearchForm form = ResultsTests.Searched("garden centres", "Leeds"))
			{
				ArrayList texts = Stand.Answer(1);
				Click(form, "menuItemFileSave_Click");
				Assert.Equal(new object[] { "You must unlock the results before beeing able to save them" }, texts.ToArray());
			}
		}

		[Fact]
		public void EachFormatHoldsTheCrawledFirmsInTheChosenColumns()
		{
			using(SearchForm form = ResultsTests.Searched("garden centres", "Leeds"))
			{
				// Address is switched off before saving, so every format keeps its Address header
				// but leaves that field empty.
				Stand.Get<CheckBox>(form, "checkBoxAddress").Checked = false;
				string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
				Directory.CreateDirectory(folder);
				foreach(string save in new string[] { "SaveToExcel.xls", "SaveToAccess.mdb", "SaveToCSV.csv", "SaveToTxt.txt" })
				{
					// Each name before the dot is also the SearchForm method that gets called with
					// the full path, and each call must return true.
					Assert.Equal(true, Stand.Call(form, typeof(SearchForm), save.Split('.')[0], Path.Combine(folder, save)));
				}

				Assert.Equal("1,\"Acme Garden Centre\",\"\",\"0113 496 0500\",\"http://www.acme-garden.co.uk\",\"\"\n2,\"Green Fingers Ltd\",\"\",\"0113 496 0502\",\"\",\"\"\n", File.ReadAllText(Path.Combine(folder, "SaveToCSV.csv")));
				Assert.Equal("1\r\nName:\tAcme Garden Centre\r\nPhone:\t0113 496 0500\r\nWebsite:\thttp://www.acme-garden.co.uk\r\nEmail:\t\r\n\n2\r\nName:\tGreen Fingers Ltd\r\nPhone:\t0113 496 0502\r\nWebsite:\t\r\nEmail:\t\r\n\n", File.ReadAllText(Path.Combine(folder, "SaveToTxt.txt")));
				// The Access file is read as plain text, the layout the OleDb stub writes: a
				// header line, then one tab-separated line for each firm.
				Assert.Equal("Id\tName\tAddress\tPhone\tWebsite\tEmail\n1\tAcme Garden Centre\t\t0113 496 0500\thttp://www.acme-garden.co.uk\t\n2\tGreen Fingers Ltd\t\t0113 496 0502\t\t\n", File.ReadAllText(Path.Combine(folder, "SaveToAccess.mdb")));

				using(FileStream stream = File.OpenRead(Path.Combine(folder, "SaveToExcel.xls")))
				{
					ISheet sheet = new HSSFWorkbook(stream).GetSheet("results");
					// LastRowNum counts from zero, so 3 puts the two firms in rows 2 and 3 below
					// the header in row 0, since the stub appends after the last row.
					Assert.Equal(3, sheet.LastRowNum);
					Assert.Equal("Id|Name|Address|Phone|Website|Email", Cells(sheet.GetRow(0)));
					Assert.Equal("1|Acme Garden Centre||0113 496 0500|http://www.acme-garden.co.uk|", Cells(sheet.GetRow(2)));
					Assert.Equal("2|Green Fingers Ltd||0113 496 0502||", Cells(sheet.GetRow(3)));
				}
			}
		}

		[Fact]
		public void AFailedSaveIsReportedAsAFailure()
		{
			using(SearchForm form = ResultsTests.Searched("garden centres", "Leeds"))
			{
				// The folder is named after a new Guid and is never created, so neither save has
				// anywhere to write.
				string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "results");
				foreach(string save in new string[] { "SaveToExcel", "SaveToAccess" })
				{
					ArrayList texts = Stand.Answer(1);
					Assert.Equal(false, Stand.Call(form, typeof(SearchForm), save, missing));
					Assert.Single(texts);
				}
			}
		}

		/// <summary>
		/// Joins the text of the row's cells with '|', so an empty field shows as two bars side by
		/// side.
		/// </summary>
		static string Cells(IRow row)
		{
			ArrayList cells = new ArrayList();
			foreach(ICell cell in row)
			{
				cells.Add(cell.StringCellValue);
			}
			return string.Join("|", (string[])cells.ToArray(typeof(string)));
		}
	}
}
